/*
 * Base for request processors: each is built around one WebConnectionHandler and reports through
 * ProcessRequest whether the request was handled.
 */
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace Westwind.WebConnection
{
    public abstract class BaseProcessor
    {
        public WebConnectionHandler Handler { get;  }

        public BaseProcessor(WebConnectionHandler handler)
        {
            Handler = handler;
        }

        public abstract Task<bool> ProcessRequest();
    }
}
