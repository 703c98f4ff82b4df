namespace TalviVo
{
    /// <summary>
    /// Marks a class that data is read from; it declares no members.
    /// </summary>
    interface ISource
    {
    }

    /// <summary>
    /// Marks a class that data is written to; it declares no members.
    /// </summary>
    interface ITarget
    {
    }
}
