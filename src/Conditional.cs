/*
 * Applies one chosen action once, on Awake, when the selected condition holds. The action works on
 * a target object or on this object's own transform. MatchDefineCondition decides from the
 * condition alone and reads no device or screen data. SetObjActive switches an object on or off
 * according to its runtime type.
 */
using UnityEngine;

public class Conditional : MonoBehaviour {
	public enum Condition {if_MOBILE, if_not_MOBILE, if_SUPERWIDE, if_not_SUPERWIDE }; //Actions are processed only if the condition is met.
	public enum Action { EnableComponent, DisableComponent, SetScaleAndPosition, SetMaterial, Destroy, SetPower}; 
    public Action action = Action.EnableComponent;
     
    public UnityEngine.Object obj; //if empty - the own game object is processed
    public Vector3 position; 
    public Vector3 scale;
    public Material material;
    public bool recursive = false;
    public float value = 0f;
      
    public Condition condition;
	

    void Awake()
    {
        // A null obj falls back to this GameObject; a component stands for its own GameObject
        // where a case needs one.
        if (obj == null)
        {
            obj = gameObject;
        }
        // target is null when obj is neither a Component nor a GameObject, for example a material
        // asset.
        GameObject target = obj is Component component ? component.gameObject : obj as GameObject;
     
        if (MatchDefineCondition())
	        switch (action)
	        {
	            case Action.EnableComponent:
	                SetObjActive(obj, true);
	                break;
	            case Action.DisableComponent:
	                SetObjActive(obj, false);
	                break;            
	            case Action.SetScaleAndPosition:
	                // Position and scale go to this component's own transform, not to obj.
	                transform.localPosition = position;
	                transform.localScale = scale;
	                break;
	            case Action.SetMaterial:
	                // One copy of material is made and shared by every renderer it is assigned to,
	                // so they all see later edits to that copy.
	                Material material_instance = new Material(material);            
	                if (this.recursive)
	                {
	                    MeshRenderer[] renderers = target.GetComponentsInChildren<MeshRenderer>();
	                    foreach (MeshRenderer meshRenderer in renderers)
	                        meshRenderer.material = material_instance;
	                }
	                else
	                target.GetComponent<MeshRenderer>().material = material_instance;
	                break;
	            case Action.Destroy:
	                // Deactivating first hides the object for the rest of this frame, because
	                // Destroy only takes effect at the end of the frame.
	                SetObjActive(obj, false);
	                GameObject.Destroy(obj);
	                break;
	            case Action.SetPower:
	                target.GetComponent<PELTALIN.Glass.VFX.BlendVFX>().SetPower(value);
	                break;
	
	        }
    }

    /// <summary>
    /// The checks are independent, so a component that is neither a MonoBehaviour nor a Renderer,
    /// such as a Collider, is left unchanged.
    /// </summary>
    void SetObjActive(UnityEngine.Object obj, bool active)
    {
		if (obj is MonoBehaviour)
			((MonoBehaviour)obj).enabled = active;
		if (obj is Renderer)
			((Renderer)obj).enabled = active;
		if (obj is GameObject)
			((GameObject)obj).SetActive(active);
    }

    /// <summary>
    /// Fixed results: if_not_MOBILE and if_not_SUPERWIDE pass, while if_MOBILE and if_SUPERWIDE
    /// fail.
    /// </summary>
    bool MatchDefineCondition()
    {
	    if (condition == Condition.if_MOBILE)
		    return false;
	    if (condition == Condition.if_not_MOBILE)
		    return true;
        if (condition == Condition.if_SUPERWIDE)
		    return false;
	    if (condition == Condition.if_not_SUPERWIDE)
		    return true;
	    return false;
    }
}
