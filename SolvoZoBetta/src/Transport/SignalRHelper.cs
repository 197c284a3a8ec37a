/*
 * Lets callers talk to a SignalR hub through a plain C# interface. CreateHelperAndProxy builds a
 * Castle proxy with no target, so every call on it lands in Intercept, which forwards the method
 * name and arguments over the hub connection. RegisterClient works in the other direction: it
 * subscribes each public method of a client object to the hub message of the same name. The
 * OnClientEvent overloads register single typed handlers. CreateConnection returns a built but
 * unstarted connection, so the caller must start it.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace SolvoZo.Betta.Transport
{
    public class SignalRHelper : Castle.DynamicProxy.IInterceptor
    {
        /// <summary>
        /// Looked up once by name through reflection. Renaming HandleAsyncWithResult or changing
        /// its binding would make this null and break every Task&lt;T&gt; call.
        /// </summary>
        private static readonly MethodInfo handleAsyncMethodInfo = typeof(SignalRHelper).GetMethod("HandleAsyncWithResult", BindingFlags.NonPublic | BindingFlags.Instance);
        
        private HubConnection connection;
        /// <summary>
        /// A single static generator, so proxy types for an interface are generated once and reused
        /// by all helpers.
        /// </summary>
        private static Castle.DynamicProxy.ProxyGenerator generator = new Castle.DynamicProxy.ProxyGenerator();

        // Assumes hub exists and generates a proxy for it
        public static SignalRHelper CreateHelperAndProxy<T>(HubConnection connection, out T proxy) 
            where T: class        
        {
            var result = new SignalRHelper { connection = connection };
            // The helper becomes the proxy's only interceptor, tying every interface call to this
            // one connection.
            proxy = generator.CreateInterfaceProxyWithoutTarget<T>(result);
            return result;
        }

        public static HubConnection CreateConnection(string serverName, string hubName,  string accessToken = null, 
                                                     bool includeClientVersion=true, bool autoReconnect=true)
        { 
            // The hub URL is the server name and hub name joined by a slash. The token is captured
            // when the connection is built and returned unchanged on each request for it.
            var builder = new HubConnectionBuilder().WithUrl($"{serverName}/{hubName}", options =>
            {
                options.AccessTokenProvider = () => Task.FromResult(accessToken);

                if (includeClientVersion)
                {
                    // The header value is the entry assembly's name and version separated by a
                    // colon.
                    options.Headers["ClientVersion"] = System.Reflection.Assembly.GetEntryAssembly().GetName().Name + ":" + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
                }
            })
            .AddNewtonsoftJsonProtocol();
            
            // Without this, a dropped connection stays closed; with it, the client retries on the
            // library's default schedule.
            if (autoReconnect)
                builder.WithAutomaticReconnect();

            return builder.Build();
        }

        private SignalRHelper() { }

        /// <summary>
        /// Dispatches on the interface method's return type. A Task method returns the hub call's
        /// own task, a Task&lt;T&gt; method goes through HandleAsyncWithResult so the reply is
        /// typed, and any other method blocks and drops the reply.
        /// </summary>
        public void Intercept(Castle.DynamicProxy.IInvocation invocation)
        {
            // *must* run synchronously to ensure method return types are == Task

            Type returnType = invocation.Method.ReturnType;

            // The interface method name is sent as the hub method name, so the two must match
            // exactly.
            if (returnType == typeof(Task))
            {
                // No return value
                invocation.ReturnValue = connection.InvokeCoreAsync(
                                            invocation.Method.Name,
                                            invocation.Arguments);
            }
            else if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
            {
                // Return value
                var resultType = invocation.Method.ReturnType.GetGenericArguments()[0];
                // Closes the generic helper over the result type. For example, a Task<int> method
                // calls HandleAsyncWithResult<int>, so the reply is deserialized as int.
                var genericMethodInfo = handleAsyncMethodInfo.MakeGenericMethod(resultType);
                invocation.ReturnValue = genericMethodInfo.Invoke(this, new[] { invocation });
            }
            else
            {
                // Assume non-async so block till SignalR completes and return 
                connection.InvokeCoreAsync(
                                            invocation.Method.Name,
                                            invocation.Arguments).Wait();
            }
        }

        /// <summary>
        /// Exists only to be closed by MakeGenericMethod in Intercept; its signature must stay
        /// generic in one type parameter.
        /// </summary>
        private Task<T> HandleAsyncWithResult<T>(Castle.DynamicProxy.IInvocation invocation)
        {
            return connection.InvokeCoreAsync< T >(
                                        invocation.Method.Name,
                                        invocation.Arguments);
        }

        /// <summary>
        /// Subscribes every public instance method of T. When T is a class type, this includes
        /// methods inherited from object, such as ToString.
        /// </summary>
        public void RegisterClient<T>(T client)
            where T: class            
        {
            // Get client proxy...
            var methods = typeof(T).GetMethods( BindingFlags.Public |  BindingFlags.Instance);


            foreach(var evt in methods)
            {
                var parameters = evt.GetParameters();
                // Methods with no parameters are invoked directly in the connection's handler.
                if (parameters.Length == 0)
                {
                    // No arguments
                    connection.On(evt.Name,  ()  => evt.Invoke(client, null));
                }
                else if (parameters.Length >= 1)
                {
                    // The incoming arguments are deserialized into the method's parameter types in
                    // order, and the method then runs inside Task.Run.
                    connection.On<object>(evt.Name, parameters.Select(x => x.ParameterType).ToArray(), (x) => Task.Run( () => evt.Invoke(client, x)));
                }
            }
        }

        public void OnClientEvent(string eventName, Action action)
        {
            // Thin wrapper over HubConnection.On for a message that carries no arguments.
            connection.On(eventName, action);
        }


        public void OnClientEvent<T>(string eventName, Action<T> action)
        {
            // The type arguments give the types each incoming argument is deserialized into, in
            // order, and the same holds for the larger overloads below.
            connection.On<T>(eventName, action);
        }

        public void OnClientEvent<T1,T2>(string eventName, Action<T1,T2> action)
        {
            connection.On<T1,T2>(eventName, action);
        }

        public void OnClientEvent<T1, T2, T3>(string eventName, Action<T1, T2, T3> action)
        {
            connection.On<T1, T2, T3>(eventName, action);
        }

        public void OnClientEvent<T1, T2, T3, T4>(string eventName, Action<T1, T2, T3, T4> action)
        {
            connection.On<T1, T2, T3, T4>(eventName, action);
        }
        public void OnClientEvent<T1, T2, T3, T4, T5>(string eventName, Action<T1, T2, T3, T4, T5> action)
        {
            connection.On<T1, T2, T3, T4, T5>(eventName, action);
        }
        public void OnClientEvent<T1, T2, T3, T4, T5, T6>(string eventName, Action<T1, T2, T3, T4, T5, T6> action)
        {
            // Six arguments is the largest count wrapped here; messages with more need
            // RegisterClient.
            connection.On<T1, T2, T3, T4, T5, T6>(eventName, action);
        }

    }
}
