using System;

/// <summary>
/// Calls its method when started and finishes at once.
/// </summary>
public class ActionCall : GameAction
{
    Action _call;

    public ActionCall(Action call)
    {
        _call = call;
    }

    public ActionCall(object target, Action<object> call)
    {
        _call = () => call(target);
    }

    public override void Start()
    {
        base.Start();
        _call();
        Finish();
    }
}
