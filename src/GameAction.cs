using System;

public enum ActionState
{
    /// <summary>
    /// Numbering starts at 1, so default(ActionState) is 0 and matches no member.
    /// </summary>
    Created = 1, Started, Finished, Terminated
}

public interface ActionCreator
{
    GameAction CreateAction();
}

/// <summary>
/// A step of an animation or flow. Start runs it; it calls Finish when done, which releases it
/// and tells the composite that started it (on_finished).
/// </summary>
public class GameAction
{
    public ActionState state = ActionState.Created;
    public Action<GameAction> on_finished;

    public virtual void Start()
    {
        state = ActionState.Started;
    }

    protected void Finish()
    {
        state = ActionState.Finished;
        Release();

        if (on_finished != null)
        {
            on_finished(this);
        }
    }

    protected virtual void Release()
    {
    }
}
