/*
 * Holds inspector-edited puzzle data: a list of preposition strings and serializable
 * anchor-to-fragment name pairs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PELTALIN.Glass.Puzzle
{
	class PuzzleSetup : MonoBehaviour 
	{
		public List<string> prepositions = new List<string>();
		public List<AnchorBind> anchors = new List<AnchorBind>();

		[Serializable]
		public class AnchorBind 
		{
			public string anchor;
			public string fragment;
		};
	}
}
