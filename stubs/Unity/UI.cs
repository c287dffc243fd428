// Stand-in for Unity UI: event data and pointer handlers, UnityEvent, the UI graphics and controls, and TextMesh Pro text.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
	public abstract class UIBehaviour : MonoBehaviour { }

	public abstract class AbstractEventData { }

	public class BaseEventData : AbstractEventData { }

	public class PointerEventData : BaseEventData
	{
		public enum InputButton { Left, Right, Middle }

		public Vector2 delta, position, scrollDelta;
		public InputButton button;
		public Camera pressEventCamera { get; set; }
	}

	public interface IEventSystemHandler { }
	public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
	public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
	public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
	public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
	public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
	public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
	public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
}

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);

	// Runtime listeners only; they are not serialized, so a copy made by Instantiate starts with none.
	[Serializable]
	public class UnityEvent<T0>
	{
		List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();

		public void AddListener(UnityAction<T0> call) { _calls.Add(call); }
		public void RemoveListener(UnityAction<T0> call) { _calls.Remove(call); }
		public void RemoveAllListeners() { _calls.Clear(); }

		public void Invoke(T0 arg0)
		{
			foreach (var call in _calls.ToArray()) call(arg0);
		}
	}
}

namespace UnityEngine.UI
{
	public abstract class Graphic : UIBehaviour
	{
		public Color color = Color.white;
		public Material material;
		public bool raycastTarget = true;

		/// <summary>
		/// Null here; Unity's base Graphic gives its default white texture.
		/// </summary>
		public virtual Texture mainTexture { get { return null; } }

		// UI objects are made with a RectTransform; on a plain Transform this is null.
		public RectTransform rectTransform { get { return transform as RectTransform; } }

		// Sizes come from no texture here, so there is nothing to resize.
		public virtual void SetNativeSize() { }
	}

	public abstract class MaskableGraphic : Graphic { }

	public class RawImage : MaskableGraphic
	{
		public Texture texture;

		public override Texture mainTexture { get { return texture; } }
	}

	public class Image : MaskableGraphic
	{
		public Sprite sprite;

		public override Texture mainTexture { get { return sprite == null ? null : sprite.texture; } }
	}

	public class Text : MaskableGraphic
	{
		public string text;
	}

	public class Selectable : UIBehaviour
	{
		public bool interactable = true;
	}

	public class Toggle : Selectable, IPointerClickHandler
	{
		[Serializable]
		public class ToggleEvent : UnityEvent<bool> { }

		public ToggleEvent onValueChanged = new ToggleEvent();

		[SerializeField] bool _isOn;

		public bool isOn
		{
			get { return _isOn; }
			set
			{
				if (_isOn == value) return;
				_isOn = value;
				onValueChanged.Invoke(value);
			}
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (interactable && eventData.button == PointerEventData.InputButton.Left) isOn = !isOn;
		}
	}

	public class Slider : Selectable, IPointerDownHandler, IDragHandler
	{
		[Serializable]
		public class SliderEvent : UnityEvent<float> { }

		public SliderEvent onValueChanged { get; set; } = new SliderEvent();

		public float minValue = 0f, maxValue = 1f;

		[SerializeField] float _value;

		public float value
		{
			get { return _value; }
			set
			{
				value = Math.Clamp(value, minValue, maxValue);
				if (_value == value) return;
				_value = value;
				onValueChanged.Invoke(value);
			}
		}

		public void OnPointerDown(PointerEventData eventData) { UpdateDrag(eventData); }

		public void OnDrag(PointerEventData eventData) { UpdateDrag(eventData); }

		// As Unity's: the value goes where the pointer is along the slider's width.
		void UpdateDrag(PointerEventData e)
		{
			if (!interactable || e.button != PointerEventData.InputButton.Left || e.pressEventCamera == null) return;
			float x = transform.InverseTransformPoint(e.pressEventCamera.ScreenToWorldPoint(e.position)).x;
			// Assumes a left-to-right slider centred on its pivot; Unity's slider can also run
			// right-to-left or vertically, and measures along its handle area.
			value = minValue + (maxValue - minValue) * (x / ((RectTransform)transform).sizeDelta.x + 0.5f);
		}
	}

	public class Dropdown : Selectable, IPointerClickHandler
	{
		[Serializable]
		public class DropdownEvent : UnityEvent<int> { }

		[Serializable]
		public class OptionData
		{
			public string text;

			public OptionData(string text) { this.text = text; }
		}

		public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

		public List<OptionData> options = new List<OptionData>();

		[SerializeField] int _value;

		// As Unity: with no options nothing changes; otherwise a new value is clamped to the options and reported.
		public int value
		{
			get { return _value; }
			set
			{
				if (_value == value || options.Count == 0) return;
				_value = Math.Clamp(value, 0, options.Count - 1);
				onValueChanged.Invoke(_value);
			}
		}

		public void ClearOptions()
		{
			options.Clear();
			_value = 0;
		}

		public void AddOptions(List<string> texts)
		{
			foreach (var text in texts) options.Add(new OptionData(text));
		}

		// Unity opens the list to pick from; with no list shown here a click picks the next option, wrapping.
		public void OnPointerClick(PointerEventData eventData)
		{
			if (interactable && eventData.button == PointerEventData.InputButton.Left && options.Count > 0) value = (_value + 1) % options.Count;
		}
	}
}

namespace TMPro
{
	public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
	{
		public string text;
	}

	public class TextMeshProUGUI : TMP_Text { }
}
