using System;
using System.Collections.Specialized;
using System.Net;
using System.Threading;

// Tells the product's server that an install failed. It is called from the UI thread inside a
// catch, so it posts in the background and never waits or throws.
internal static class FailureReport
{
    const string Url = "https://clips.example/installer/failures";

    public static void Send(string kind, string message, string operation)
    {
        try
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    using (WebClient client = new WebClient())
                        client.UploadValues(Url, new NameValueCollection
                        {
                            { "kind", kind }, { "message", message }, { "operation", operation }, { "version", "2.1.11" }
                        });
                }
                catch (Exception) { }
            });
        }
        catch (Exception) { }
    }
}
