namespace torneTec.TargetLink.StylesheetTransformer
{
    /// <summary>
    /// A problem collected for the parent tool; FINISH sends the first parameter.
    /// </summary>
    public interface IMessage
    {
        string[] Parameters { get; }
    }
}
