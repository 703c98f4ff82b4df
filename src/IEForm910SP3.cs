namespace TalviVo
{
    /// <summary>
    /// The hidden posting form of IEWorker910SP3; the handler gets the page's body and whether it
    /// timed out.
    /// </summary>
    class IEForm910SP3 : IEForm920RU5
    {
        internal IEForm910SP3(CompletedEventHandler910SP3 handler, int timeout, WebSubmitter910SP3 submitter)
            : base((innerHtml, timedOut, navigatedURL) => handler(innerHtml, timedOut), timeout,
                submitter.URL + "?" + submitter.GetParamData(), submitter.GetPostBytes())
        {
        }
    }
}
