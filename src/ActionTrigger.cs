/*
 * Polls the condition on each Env.me.OnUpdate event from Start onward, not inside Start itself;
 * Release removes the Update handler, which stops the polling.
 */
using System;
using PELTALIN.Glass.Globals;

/// <summary>
/// Finishes on the first update its condition holds.
/// </summary>
public class ActionTrigger : GameAction
{
    Func<bool> _condition;

    public ActionTrigger(Func<bool> condition)
    {
        _condition = condition;
    }

    public override void Start()
    {
        base.Start();
        Env.me.OnUpdate += Update;
    }

    void Update()
    {
        if (_condition())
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
