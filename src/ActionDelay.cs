using PELTALIN.Glass.Globals;
using UnityEngine;

/// <summary>
/// Finishes on the first update after the given game time has passed since it started.
/// </summary>
public class ActionDelay : GameAction
{
    float _delay;
    float _started;

    public ActionDelay(float delay)
    {
        _delay = delay;
    }

    public override void Start()
    {
        base.Start();
        _started = Time.time;
        Env.me.OnUpdate += Update;
    }

    void Update()
    {
        if (Time.time - _started >= _delay)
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
