// Stand-in for the agent's WAMP message types: a call's arguments and its result's arguments.
using System.Collections.Generic;

namespace Ita.Wamp.Messages
{
    public class MessageCall
    {
        public List<object> Arguments { get; set; } = new List<object>();
    }

    public class MessageResult
    {
        public MessageResult(MessageCall call)
        {
        }

        public List<object> Arguments { get; set; } = new List<object>();
    }
}
