/// <summary>
/// Starts all its actions together and finishes when every one has finished.
/// </summary>
public class ActionAccord : GameAction
{
    GameAction[] _actions;
    int _left;

    public ActionAccord(params GameAction[] actions)
    {
        _actions = actions;
    }

    public override void Start()
    {
        base.Start();
        _left = _actions.Length;

        if (_left == 0)
        {
            Finish();
            return;
        }

        foreach (var action in _actions)
        {
            action.on_finished = Finished;
            action.Start();
        }
    }

    void Finished(GameAction action)
    {
        _left -= 1;

        if (_left == 0)
        {
            Finish();
        }
    }
}
