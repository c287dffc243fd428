using System.Collections.Generic;

/// <summary>
/// Starts its actions one after another, each when the one before has finished.
/// </summary>
public class ActionSequence : GameAction
{
    List<GameAction> _actions;
    int _index;
    bool _starting;

    public ActionSequence(params GameAction[] actions)
    {
        _actions = new List<GameAction>(actions);
    }

    public void Add(GameAction action)
    {
        _actions.Add(action);
    }

    public override void Start()
    {
        base.Start();
        _index = 0;
        Next();
    }

    void Next()
    {
        // Actions that finish inside their own Start are stepped over in this loop rather than
        // by recursion, so long chains of calls don't nest.
        while (_index < _actions.Count)
        {
            int current = _index;
            var action = _actions[current];
            action.on_finished = Finished;

            _starting = true;
            action.Start();
            _starting = false;

            if (_index == current)
            {
                return;
            }
        }

        Finish();
    }

    void Finished(GameAction action)
    {
        _index += 1;

        if (!_starting)
        {
            Next();
        }
    }
}
