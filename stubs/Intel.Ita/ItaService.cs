// Stand-in for the local agent: serves registered endpoints and call handlers over HTTP on
// 127.0.0.1:ITA_PORT (default 8777), with one process-wide table and listener (Kestrel).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Ita.Wamp.Attributes;
using Ita.Wamp.Messages;
using log4net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Intel.Ita
{
    public class ItaService
    {
        public delegate void ConnectionStateChangeHandler(ConnectionState state);

        /// <summary>
        /// The agent runs in this process and never loses its connection, so it raises no change.
        /// </summary>
#pragma warning disable CS0067
        public event ConnectionStateChangeHandler OnConnectionStateChange;
#pragma warning restore CS0067

        private static readonly ILog m_Log = LogManager.GetLogger(typeof(ItaService));
        private static readonly object m_Lock = new object();
        private static readonly Dictionary<string, IAuthTransactionFactory> m_AuthEndpoints = new Dictionary<string, IAuthTransactionFactory>();
        private static readonly Dictionary<string, ITransactionFactory> m_Endpoints = new Dictionary<string, ITransactionFactory>();
        private static readonly Dictionary<string, (object Handler, MethodInfo Method)> m_CallHandlers = new Dictionary<string, (object, MethodInfo)>();
        private static WebApplication m_Listener;

        public void RegisterAuthEndpoint(string path, IAuthTransactionFactory factory)
        {
            lock (m_Lock)
            {
                CheckFree(path);
                StartListener();
                m_AuthEndpoints.Add(path, factory);
            }
        }

        public void RegisterEndpoint(string path, string authPath, ITransactionFactory factory, object options)
        {
            lock (m_Lock)
            {
                if (authPath != null && !m_AuthEndpoints.ContainsKey(authPath))
                {
                    throw new EndpointRegistrationFailedException($"Auth endpoint {authPath} is not registered");
                }
                CheckFree(path);
                StartListener();
                m_Endpoints.Add(path, factory);
            }
        }

        public void UnregisterAuthEndpoint(string path)
        {
            lock (m_Lock)
            {
                m_AuthEndpoints.Remove(path);
            }
            StopListenerIfUnused();
        }

        public void UnregisterEndpoint(string path)
        {
            lock (m_Lock)
            {
                m_Endpoints.Remove(path);
            }
            StopListenerIfUnused();
        }

        /// <summary>
        /// Serves every [CallHandler] method of the handler object under its procedure name.
        /// </summary>
        public static void AddCallHandlers(object handler)
        {
            lock (m_Lock)
            {
                foreach (var method in HandlerMethods(handler))
                {
                    var procedure = method.GetCustomAttribute<CallHandlerAttribute>().Procedure;
                    CheckFree(procedure);
                    StartListener();
                    m_CallHandlers.Add(procedure, (handler, method));
                }
            }
        }

        public static void RemoveCallHandlers(object handler)
        {
            lock (m_Lock)
            {
                foreach (var method in HandlerMethods(handler))
                {
                    m_CallHandlers.Remove(method.GetCustomAttribute<CallHandlerAttribute>().Procedure);
                }
            }
            StopListenerIfUnused();
        }

        private static bool IsRegistered(string path)
        {
            lock (m_Lock)
            {
                return m_Endpoints.ContainsKey(path) || m_AuthEndpoints.ContainsKey(path) || m_CallHandlers.ContainsKey(path);
            }
        }

        private static IEnumerable<MethodInfo> HandlerMethods(object handler)
        {
            return handler.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.GetCustomAttribute<CallHandlerAttribute>() != null);
        }

        private static void CheckFree(string path)
        {
            if (IsRegistered(path))
            {
                throw new EndpointAlreadyRegistered($"{path} is already registered");
            }
        }

        private static void StartListener()
        {
            if (m_Listener != null)
            {
                return;
            }
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://127.0.0.1:{Environment.GetEnvironmentVariable("ITA_PORT") ?? "8777"}");
            var listener = builder.Build();
            listener.Run(Answer);
            try
            {
                listener.StartAsync().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                throw new EndpointRegistrationUnavailableException("The agent cannot listen", e);
            }
            m_Listener = listener;
        }

        /// <summary>
        /// Stops the listener after the last registration, outside the lock, so that a request
        /// waiting for the lock can end.
        /// </summary>
        private static void StopListenerIfUnused()
        {
            WebApplication listener;
            lock (m_Lock)
            {
                if (m_Listener == null || m_Endpoints.Count + m_AuthEndpoints.Count + m_CallHandlers.Count > 0)
                {
                    return;
                }
                listener = m_Listener;
                m_Listener = null;
            }
            listener.StopAsync().GetAwaiter().GetResult();
            listener.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        private static async Task Answer(HttpContext context)
        {
            string body = await new StreamReader(context.Request.Body, Encoding.UTF8).ReadToEndAsync();
            string answer = null;
            try
            {
                answer = context.Request.Method == "POST" ? Dispatch(context.Request.Path.Value.Trim('/'), body, context.Request.Headers.Origin) : null;
            }
            catch (Exception e)
            {
                m_Log.Error("Request failed", e);
                context.Response.StatusCode = 500;
                return;
            }
            if (answer == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(answer);
        }

        private static string Dispatch(string path, string body, string origin)
        {
            ITransactionFactory endpoint;
            (object Handler, MethodInfo Method) handler;
            lock (m_Lock)
            {
                m_Endpoints.TryGetValue(path, out endpoint);
                m_CallHandlers.TryGetValue(path, out handler);
            }
            if (endpoint != null)
            {
                return endpoint.Create().ProcessRequest(body, origin);
            }
            if (handler.Method != null)
            {
                var call = new MessageCall { Arguments = JsonConvert.DeserializeObject<List<object>>(body) };
                var result = (MessageResult)handler.Method.Invoke(handler.Handler, new object[] { call });
                return JsonConvert.SerializeObject(result.Arguments);
            }
            return null;
        }
    }
}
