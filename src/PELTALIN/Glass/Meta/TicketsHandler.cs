/*
 * MonoBehaviour that holds inspector-assigned UI references for the region pass screen. Each
 * region gets one Item, and two labels show the requirement text.
 */
using PELTALIN.Glass.Globals;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PELTALIN.Glass.Meta
{
    public class TicketsHandler: MonoBehaviour {
        
        /// <summary>
        /// Groups the pass image, owned and price labels, buy button and highlight for one region,
        /// matched by region_tag.
        /// </summary>
        [Serializable]
        public class Item
        {
            public string region_tag;
            public Image img_pass;
            public TextMeshProUGUI owned_label;
            public TextMeshProUGUI price_label;
            public GameObject buy_btn;

            public string price;
            public GameObject highlight;
        }

        public List<Item> items;

        public TextMeshProUGUI required_label;

        public TextMeshProUGUI required_reg_label;
        private string target;
    }
}
