/*
 * Single-instance event bus reached through Evts.me: code registers Action<object> callbacks per
 * Evt value, and Emmit calls them in registration order with an optional data object. No method
 * here removes a callback, so registrations last as long as the instance.
 */
using PELTALIN.Glass.UX;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PELTALIN.Glass.Globals
{
    public class Evts : MonoBehaviour
    {
        public static Evts me;
        Dictionary<Evt, List<Action<object>>> _reactions = new Dictionary<Evt, List<Action<object>>>();
        
        void Awake()
        {
            // A duplicate removes only itself and leaves me as it is.
            if (me != null)
            {
                DestroyObject(this);
                return;
            }

            me = this;
        }

        /// <summary>
        /// Registering the same callback twice for one event throws; delegates built from the same
        /// method on the same target compare equal, so passing a method group twice also throws.
        /// </summary>
        public void Register(Evt evt, Action<object> reaction)
        {
            if(!_reactions.ContainsKey(evt))
            {
                _reactions.Add(evt, new List<Action<object>>());
            }

            if(_reactions[evt].Contains(reaction))
            {
                throw new Exception("Registering reaction twice is something weird");
            }

            _reactions[evt].Add(reaction);
        }

        /// <summary>
        /// Evt.none is never dispatched and an event nobody registered for does nothing;
        /// registering for the same event inside a callback changes the list while foreach walks
        /// it, which throws InvalidOperationException.
        /// </summary>
        public void Emmit(Evt evt, object data = null)
        {
            if (evt == Evt.none)
                return;

            if (_reactions.ContainsKey(evt))
            {
                foreach(var i in _reactions[evt])
                {
                    i(data);
                }
            }
        }
    }
}
