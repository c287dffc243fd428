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
