using System;

/// <summary>
/// Runs one of two actions by its condition when started, and finishes when that one has; a
/// null action finishes at once.
/// </summary>
public class ActionConditional : GameAction
{
    Func<bool> _condition;
    GameAction _then;
    GameAction _otherwise;

    public ActionConditional(Func<bool> condition, GameAction then, GameAction otherwise)
    {
        _condition = condition;
        _then = then;
        _otherwise = otherwise;
    }

    public override void Start()
    {
        base.Start();
        var action = _condition() ? _then : _otherwise;

        if (action == null)
        {
            Finish();
            return;
        }

        action.on_finished = a => Finish();
        action.Start();
    }
}
