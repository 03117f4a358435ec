// Stand-in for the agent's WAMP attribute: marks a method as the handler of a procedure.
using System;

namespace Ita.Wamp.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CallHandlerAttribute : Attribute
    {
        public CallHandlerAttribute(string procedure)
        {
            Procedure = procedure;
        }

        public string Procedure { get; }
    }
}
