// Stand-in for the local agent's transaction types: what an endpoint creates for each request.
namespace Intel.Ita
{
    /// <summary>
    /// One request to an endpoint: the body and the caller's Origin header in, the answer out.
    /// </summary>
    public abstract class HttpTransaction
    {
        public abstract string ProcessRequest(string body, string origin);
    }

    /// <summary>
    /// The agent's sign-in for guarded endpoints; a plain stand-in, so every caller is let in.
    /// </summary>
    public class AuthenticationTransaction
    {
    }

    public interface ITransactionFactory
    {
        HttpTransaction Create();
    }

    /// <summary>
    /// Names the sign-in of a guarded path; the agent needs no instance of it.
    /// </summary>
    public interface IAuthTransactionFactory
    {
    }

    public class HttpTransactionFactory<T> : ITransactionFactory where T : HttpTransaction, new()
    {
        public HttpTransaction Create()
        {
            return new T();
        }
    }

    public class AuthTransactionFactory<T> : IAuthTransactionFactory where T : AuthenticationTransaction, new()
    {
    }
}
