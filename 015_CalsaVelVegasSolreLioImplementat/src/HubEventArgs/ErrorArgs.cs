/*
 * Wraps an exception as event args for IErrorArgs; the public setter lets the exception be
 * replaced after construction.
 */
using System;
using CalsaVel.Vegas.SolreLio.Connector;

namespace CalsaVel.Vegas.SolreLio.Implementation.HubEventArgs
{
    public class ErrorArgs : EventArgs, IErrorArgs
    {
        public Exception Exception { get; set; }

        public ErrorArgs(Exception e)
        {
            Exception = e;
        }
    }
}
