using PELTALIN.Glass.Globals;
using UnityEngine;

/// <summary>
/// Finishes on the next frame's update.
/// </summary>
public class ActionWait1Frame : GameAction
{
    float _started;

    public override void Start()
    {
        base.Start();
        _started = Time.time;
        Env.me.OnUpdate += Update;
    }

    void Update()
    {
        // Time.time is the same all frame long, so an update later in the starting frame is
        // passed over.
        if (Time.time > _started)
        {
            Finish();
        }
    }

    protected override void Release()
    {
        base.Release();
        Env.me.OnUpdate -= Update;
    }
}
