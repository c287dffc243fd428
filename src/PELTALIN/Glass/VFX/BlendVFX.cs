/*
 * Gives the object its own copy of the global runtime material, with a Glass/Blend shader chosen
 * by the Rendering value, and feeds it a texture and a power float. The material goes onto the
 * RawImage and the MeshRenderer where either is present. Power changes reach the shader through
 * SetPower, or through Update noticing that the field changed.
 */
using UnityEngine;
using UnityEngine.UI;

using PELTALIN.Glass.Globals;

namespace PELTALIN.Glass.VFX {
  public class BlendVFX : MonoBehaviour {

    // glass/blend/ *
    public enum Rendering {
      Fluid,
      Ghost
    };

    public Rendering shader;
    Material _mat;
    public float      power = 0.25f;
    public Texture2D  main_tex;
    public bool       activate_object_on_start;
    public bool       disable = false;

    private bool _started = false;
    private float _lastPower = 0;

    public void Start() {
      if( disable ) { return; }
      // Keeps setup from running twice, since SetPower may call Start before Unity does.
      if (_started) { return; }

      if( activate_object_on_start ) {
        gameObject.SetActive( true );
      }

      var img = GetComponent<RawImage>();

      if(img != null && main_tex == null ) {
        main_tex = ( Texture2D )img.mainTexture;
      }

      _mat = GetMaterial();
      // The enum name completes the shader path, so Ghost gives Glass/Blend/Ghost.
      var path = "Glass/Blend/" + shader;
      _mat.shader = Shader.Find( path );
      _mat.SetTexture( "_MAINTEX", main_tex );
      _mat.SetFloat( "_POWER", power );
      _lastPower = power;

      if(img != null ) {
        img.material = _mat;
      }

      var mr = GetComponent<MeshRenderer>();

      if(mr != null ) {
        mr.material = _mat;
      }

      _started = true;
    }

    public Material GetMaterial() {
      if(_mat == null ) {
        _mat = new Material( Env.me.default_runtime_material );
      }
      return _mat;
    }

    private void Update() {
      if( disable ) { return; }

      // Polls the public field so that values written straight to power, not through SetPower,
      // still reach the material.
      if( _lastPower != power ) {
        SetPower( power );
        _lastPower = power;
      }
    }

    public void SetPower( float value ) {
      if( disable ) { return; }
      if( !_started ) { Start(); }
      power = value;
      _mat.SetFloat( "_POWER", value );
    }
  }
}
