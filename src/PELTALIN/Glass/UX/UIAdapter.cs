/*
 * Keeps prefab copies in the world camera's space lined up with positions given in the UI camera's
 * space. SpawnSim instantiates a Resources prefab under a new holder in container, simplifies its
 * meshes, and stores the holder and a provider callback per key. UpdateSim asks the callback for a
 * UI position and scale, maps it through both cameras' viewports, and moves and scales the holder.
 * Keys must be unique, because Add throws on a duplicate. An unknown key throws in UpdateSim and
 * SetVisible.
 */
using System;
using System.Collections.Generic;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.Puzzle;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PELTALIN.Glass.UX
{
	[RequireComponent ( typeof (UnityEngine.UI.RawImage) )]
	public class UIAdapter : MonoBehaviour
	{
		public Transform container;
		public Camera uiCam;
		public Camera worldCam;
		
		Dictionary<object, Transform> _spawns = new Dictionary<object, Transform>();
		Dictionary<object, Func<Pair>> _callbacks = new Dictionary<object, Func<Pair>>();
		
		public void SpawnSim( object key, string prefab, Func<Pair> uiTransformProvider )
		{
			// The holder's name is only the key's hash code; lookups go through _spawns, not the
			// name.
			var parent = new GameObject( key.GetHashCode().ToString() );
			parent.transform.parent = container;
			parent.transform.position = Vector3.zero;
			
			var fragmentgo = GameObject.Instantiate(Resources.Load(prefab)) as GameObject;
			fragmentgo.transform.parent = parent.transform;
			fragmentgo.transform.position = Vector3.zero;

			foreach (var r in fragmentgo.GetComponentsInChildren<MeshRenderer>()) FragmentHandler.SimplifyMesh(r);
			
			_spawns.Add( key, parent.transform );
			_callbacks.Add( key, uiTransformProvider );
		}
		
		public void UpdateSim( object key )
		{
			var uiTransform = _callbacks[key]();
			
			var screenHeight = uiCam.rect.height * App.Screen_height;
			var worldViewHeight = worldCam.rect.height * App.Screen_height;
			// Treats the world camera's rect as centred in the UI camera's. Example: UI height 1
			// and world height 0.8 give a margin of 0.1, so a UI viewport y of 0.5 maps to (0.5 −
			// 0.1) / 0.8 = 0.5, and y 0.1 maps to 0.
			var uiCamMissing = ( screenHeight - worldViewHeight ) / 2 / App.Screen_height;
			
			var screenWidth = uiCam.rect.width * App.Screen_width;
			var worldViewWidth = worldCam.rect.width * App.Screen_width;
			var uiCamMissingWidth = ( screenWidth - worldViewWidth ) / 2 / App.Screen_width;
			
			var viewportPoint = uiCam.WorldToViewportPoint( uiTransform.uiPosition );
			viewportPoint.y -= uiCamMissing;
			viewportPoint.y /= worldCam.rect.height;
			viewportPoint.x -= uiCamMissingWidth;
			viewportPoint.x /= worldCam.rect.width;
			
			var worldPoint = worldCam.ViewportToWorldPoint( viewportPoint );
			
			var spawn = _spawns[key];
			spawn.position = worldPoint;
			// uiScale is applied uniformly on all three axes.
			spawn.localScale = new Vector3(uiTransform.uiScale, uiTransform.uiScale, uiTransform.uiScale);
		}
		
		public void SetVisible( object key, bool visible )
		{
			_spawns[key].gameObject.SetActive( visible );
		}
		
		public class Pair
		{
			public Vector3 uiPosition;
			public float uiScale;
		}
	}
}
