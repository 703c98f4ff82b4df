/*
 * Declares completion callback delegates, one per version suffix. Each takes the resulting inner
 * HTML and a timed-out flag, and only the 920RU5 one also receives the navigated URL.
 */
using System;
using Microsoft.Office.Interop.Outlook;

namespace TalviVo
{
    // Delegate signatures for events
    public delegate void CompletedEventHandler910SP2(string innerHtml, bool timedOut);
    public delegate void CompletedEventHandler910SP3(string innerHtml, bool timedOut);
    public delegate void CompletedEventHandler915SP1(string innerHtml, bool timedOut);
    public delegate void CompletedEventHandler915SP3(string innerHtml, bool timedOut);
    public delegate void CompletedEventHandler920(string innerHtml, bool timedOut);
    public delegate void CompletedEventHandler920RU5(string innerHtml, bool timedOut, string navigatedURL);
}
