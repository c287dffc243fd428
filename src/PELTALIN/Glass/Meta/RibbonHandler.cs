/*
 * Scrolls a horizontal strip of lobby cards for completed puzzles. Cards are instantiated from the
 * "PuzzleCard" resource, placed one spacing apart in the order added, and tracked per PuzzleCard.
 * Drag input adds force to a ForceMomento. Update applies its decayed delta as a clamped scroll
 * and spins the lobby needle rotations by the distance actually moved. After each change, cards
 * outside a visible window are deactivated. SetupScrollerForCompletion blocks scrolling until the
 * animation started by AddCardAnimated finishes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using PELTALIN.Libraries;
using UnityEngine.UI;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.UX;
using PELTALIN.Glass.VFX;
using Steamworks;

namespace PELTALIN.Glass.Meta
{
	public class RibbonHandler: MonoBehaviour
	{
		public float spacing;
		public float outter_position;
		public float items_count_169 = 1f;
		public float items_count_54 = 2;
		public float WIDTH = 800;
		public RectTransform container;
		/// <summary>
		/// One handler per card; AddCardInstantly returns null for a card already present.
		/// </summary>
		private Dictionary<PuzzleCard, CardHandler> _cards = new Dictionary<PuzzleCard, CardHandler>();
		const float DRAG_SENSITIVITY = 12.5f;
		private PuzzleCard _current;
		private ForceMomento _force_momento;
		private float _indent;
		/// <summary>
		/// While set, ScrollContainer ignores all movement.
		/// </summary>
		private bool _locked_for_completion;

		private void Awake()
		{
			Destroy(container.GetChild(0).gameObject);
			Destroy(container.GetChild(1).gameObject);
			this._force_momento = new ForceMomento(0.8f, 1f, Env.me.ux.decay_curve);
		}

		public void BeginDragging()
		{
		}

		public void AddDragShift(float delta)
		{
			float option = Env.me.options.GetSensitivity2() - 0.5f;
			
			// Sensitivity 0.5 gives option 0 and a multiplier of 12.5. Sensitivity 0 gives 12.5 −
			// 11.875 = 0.625, and sensitivity 1 gives 12.5 + 43.75 = 56.25.
			float multiplier = option <= 0 ? DRAG_SENSITIVITY + option * DRAG_SENSITIVITY* 1.9f :
			 						 DRAG_SENSITIVITY + DRAG_SENSITIVITY* option * 7;

			this._force_momento.AddForce(new Vector3(delta * multiplier, 0f, 0f));
		}


		public void EndDragging()
		{
		}

		public void SpawnAlreadyCompletedCards()
		{
			UpdateItemsVisibility();
		
			var all_cards = Env.me.meta.GetPuzzles();
			// Uses the first-completion order from the meta state, so the strip matches the order
			// in which puzzles were first solved.
			foreach(var puzzle_name in Env.me.meta.State().order)
			{
				var card = Env.me.meta.FindPuzzleByName(puzzle_name);
				AddCardInstantly(card, instantOpen: true);
			}

			UpdateItemsVisibility();
		}

		public CardHandler AddCardInstantly(PuzzleCard card, bool instantOpen)
		{
			if(_cards.ContainsKey(card))
				return null;

			var go = (GameObject)Instantiate(Resources.Load("PuzzleCard"));
			go.transform.SetParent(container, false);
			go.transform.localPosition = new Vector3(_indent, 0, 0);
			// Cards sit at x = 0, spacing, 2*spacing, ... in the order they are added; despawning
			// starts again at 0.
			_indent+=spacing;

			go.transform.localScale = Vector3.one;
			var handler = go.GetComponent<CardHandler>();
			handler.SetData(card, this, 0, instantOpen);
			_cards.Add(card, handler);

			UpdateItemsVisibility();
			return handler;
		}

		public void AddCardAnimated(PuzzleCard card)
		{
			var handler = AddCardInstantly(card, false);
			// Scrolling stays blocked by SetupScrollerForCompletion until this callback runs.
			handler.AnimateCompletion(()=>{
				_locked_for_completion = false;
			});
		}

		public void SetupScrollerForCompletion()
		{
			// Index _cards.Count is the slot after the last card, where the next added card will
			// land.
			ScrollToItemIndex(_cards.Count);
			_locked_for_completion = true;
			UpdateItemsVisibility();
		}

		public void DespawnCards()
		{
			_cards.Clear();
			_indent = 0;
			// Destroy is deferred to the end of the frame, so childCount stays the same during the
			// loop and every child is reached.
			for(int i=0; i<container.childCount; i++)
				Destroy(container.GetChild(i).gameObject);
			UpdateItemsVisibility();
		}

		/// <summary>
		/// Removes focus from the previous card before focusing the card for the new country.
		/// </summary>
		public void AnimateCardFocus(string countryTag)
		{
			if(_cards.ContainsKey(_current))
				_cards[_current].AnimateDeFocus();
		
			_current = Env.me.meta.FindPuzzleByCountry(countryTag);

			if(_cards.ContainsKey(_current))
			_cards[_current].AnimateFocus();
		}

		public void AnimateIntro(string countryTag)
		{
			_current = Env.me.meta.FindPuzzleByCountry(countryTag);

			if(_cards.ContainsKey(_current))
			{
				_cards[_current].AnimateFocus();
			}

			UpdateItemsVisibility();
		}

		public void UpdateFocusedCardInstantly()
		{
			if(_cards.ContainsKey(_current))
				_cards[_current].UpdateData();
			
			UpdateItemsVisibility();
		}

		private void Update()
		{
			var delta = this._force_momento.CalculateDecayedDelta(Time.deltaTime);


			// Needles rotate by the distance actually moved after clamping, so they stop when the
			// strip reaches an end.
			if(delta.magnitude > 0)
			{
				var net_delta = ScrollContainer(delta);

				var abs = Mathf.Abs(net_delta.magnitude);
				var scale = 0.75f;

				foreach(var it in Env.me.vfx_supervisor.GetRotationsByTag("lobby_needle_right1"))
				{
					it.Rotate(abs * scale, Mathf.Sign(net_delta.x));
				}

				foreach(var it in Env.me.vfx_supervisor.GetRotationsByTag("lobby_needle_left1"))
				{
					it.Rotate(abs * scale, Mathf.Sign(net_delta.x));
				}
			}
		}

		private float items_count()
		{
			items_count_54 = items_count_169;
			return Mathf.Lerp(items_count_54, items_count_169, App.AspectFactor());
		}

		private void ScrollToItemIndex(int index)
		{
			Vector3 position = container.localPosition;
			// With spacing 100, one visible item and scale 1, index 3 gives 25 − (400 − 100) =
			// −275, inside the range [−275, 25] allowed for three cards.
			position.x = 25.0f - ((index + 1) * spacing - items_count() * spacing) * container.localScale.x;
			float x = ((_cards.Count + 1) * spacing - items_count() * spacing) * container.localScale.x;
			if (x < 0f)
				x = 0f;
			
			position.x = Mathf.Clamp(position.x, 25.0f - x, 25.0f);
			container.localPosition = position;
			UpdateItemsVisibility();
		}

		private Vector3 ScrollContainer(Vector3 delta)
		{
			if(_locked_for_completion)
				return Vector3.zero;
			
			var before = container.localPosition;
			Vector3 position = container.localPosition + delta;
			// With n cards the strip can move left by at most (n − visible items) spacings. When
			// the cards fit, the bound is 0 and the strip stays at 25.
			float x = (_cards.Count  * spacing - items_count() * spacing) * container.localScale.x;
			if (x < 0f)
				x = 0f;
			
			position.x = Mathf.Clamp(position.x, 25.0f - x, 25.0f);
			container.localPosition = position;
			UpdateItemsVisibility();

			return container.localPosition - before;
		}

		private void UpdateItemsVisibility()
		{
			// The window runs from left_slots spacings left of x = 25 to (visible items +
			// extra_slots) spacings right of it, converted to world space through the parent. 16:9
			// removes one slot on each side, and cards are only toggled when their state changes.
			float scaled_spacing = spacing * container.localScale.x;

			int extra_slots = 1;
			int left_slots = 2;
			if(App.ResolveAspectRatio() == AspectRatio.Aspect_16x9)
			{
				left_slots--;
				extra_slots--;
			}
			float width = (items_count() + extra_slots) * scaled_spacing;

			float left = container.parent.TransformPoint(25 - scaled_spacing * left_slots, 0,0).x;
			float right = container.parent.TransformPoint(25 + Mathf.Abs(width), 0, 0).x;

			foreach(var p in _cards)
			{
				var trans = p.Value.transform;
				var label = p.Value.country_label.transform;
				if(trans.position.x < left || trans.position.x > right)
				{
					if(trans.gameObject.activeSelf)
					{
						trans.gameObject.SetActive(false);
						label.gameObject.SetActive(false);
					}
				}
				else
				{
					if(!trans.gameObject.activeSelf)
					{
						trans.gameObject.SetActive(true);
						label.gameObject.SetActive(true);
					}
				}
			}
		}

		public void UpdateAllCardsOnCheat()
		{
			foreach(var card in _cards.Values)
			{
				card.UpdateData();
			}
			UpdateItemsVisibility();
		}
	}
}
