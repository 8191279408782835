// Stand-in for NI's Skyline platform library NationalInstruments.Skyline.MessageBus (the message service) and for the
// NI Web Server in front of it, written for running the User Data service: requests go by route to the work subscriber.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;

namespace NationalInstruments.Skyline.MessageBus
{
    public class MessageService : IDisposable
    {
        private readonly object _lock = new object();
        private readonly string _httpPrefix;
        private readonly List<Route> _routes = new List<Route>();
        private HttpListener _listener;
        private MessageSubscriber _workSubscriber;

        public MessageService(string httpPrefix, IDictionary<string, string> routes)
        {
            _httpPrefix = httpPrefix ?? throw new ArgumentNullException(nameof(httpPrefix));
            foreach (var route in routes ?? new Dictionary<string, string>())
            {
                var parts = route.Key.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2)
                {
                    throw new ArgumentException($"The route '{route.Key}' is not of the form 'METHOD /path'.");
                }

                var segments = parts[1].Split('/', StringSplitOptions.RemoveEmptyEntries);
                _routes.Add(new Route(parts[0], segments, route.Value, segments.Count(s => !IsCapture(s))));
            }
        }

        public MessageSubscriber CreateSubscriber(string queueName)
        {
            return new MessageSubscriber(queueName);
        }

        public void Dispose()
        {
            StopListener();
        }

        internal void Subscribe(MessageSubscriber subscriber, Func<RoutedRequest, HttpResponse> handler)
        {
            lock (_lock)
            {
                subscriber.Handler = handler;
                _workSubscriber = subscriber;
                if (_listener == null)
                {
                    var listener = new HttpListener();
                    listener.Prefixes.Add(_httpPrefix);
                    listener.Start();
                    _listener = listener;
                    Task.Run(() => ListenAsync(listener));
                }
            }
        }

        internal void Unsubscribe(MessageSubscriber subscriber)
        {
            subscriber.Handler = null;
            StopListener();
        }

        private void StopListener()
        {
            HttpListener listener;
            lock (_lock)
            {
                listener = _listener;
                _listener = null;
            }

            listener?.Close();
        }

        private async Task ListenAsync(HttpListener listener)
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync().ConfigureAwait(false);
                    _ = Task.Run(() => Dispatch(context));
                }
                catch (Exception ex) when (listener.IsListening && !(ex is ObjectDisposedException))
                {
                    Console.Error.WriteLine($"[MessageService] ERROR accepting a request failed: {ex.Message}");
                }
                catch (Exception)
                {
                    break;
                }
            }
        }

        private void Dispatch(HttpListenerContext context)
        {
            HttpResponse response;
            try
            {
                response = Handle(context.Request);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[MessageService] ERROR {context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} failed: {ex}");
                response = new HttpResponse(new Error(WebServicesErrorCodes.InternalError, ex.Message));
            }

            try
            {
                context.Response.StatusCode = (int)response.StatusCode;
                if (response.Body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(response.Body);
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }

                context.Response.Close();
            }
            catch (Exception)
            {
                // The client has gone away.
                context.Response.Abort();
            }
        }

        private HttpResponse Handle(HttpListenerRequest request)
        {
            var segments = request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            Route best = null;
            foreach (var route in _routes)
            {
                if ((best == null || route.LiteralCount > best.LiteralCount) && route.Matches(request.HttpMethod, segments))
                {
                    best = route;
                }
            }

            if (best == null)
            {
                return new HttpResponse(new Error(WebServicesErrorCodes.NotFound));
            }

            var handler = _workSubscriber?.Handler;
            if (handler == null)
            {
                return new HttpResponse(new Error(WebServicesErrorCodes.InternalError, "no service is subscribed"));
            }

            var pathVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < segments.Length; i++)
            {
                if (IsCapture(best.Segments[i]))
                {
                    pathVariables[best.Segments[i].Substring(1, best.Segments[i].Length - 2)] = segments[i];
                }
            }

            var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in request.Url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                query.TryAdd(WebUtility.UrlDecode(parts[0]), parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : string.Empty);
            }

            // Sign-in stand-in: the user name of HTTP Basic credentials is the signed-in user; the password is not checked.
            var variables = new Dictionary<string, string>(StringComparer.Ordinal);
            var authorization = request.Headers["Authorization"];
            if (authorization != null && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var user = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())).Split(':')[0];
                    if (user.Length > 0)
                    {
                        variables["REMOTE_USER"] = user;
                    }
                }
                catch (FormatException)
                {
                }
            }

            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return handler(new RoutedRequest(best.Operation, pathVariables, query, variables, reader.ReadToEnd()));
            }
        }

        private static bool IsCapture(string segment)
        {
            return segment.Length > 2 && segment[0] == '{' && segment[segment.Length - 1] == '}';
        }

        private sealed record Route(string Method, string[] Segments, string Operation, int LiteralCount)
        {
            public bool Matches(string method, string[] segments)
            {
                return string.Equals(method, Method, StringComparison.OrdinalIgnoreCase)
                    && segments.Length == Segments.Length
                    && Segments.Zip(segments).All(s => IsCapture(s.First) || s.First == s.Second);
            }
        }
    }

    public class MessageSubscriber
    {
        internal MessageSubscriber(string queueName)
        {
            QueueName = queueName;
        }

        public string QueueName { get; }

        internal Func<RoutedRequest, HttpResponse> Handler { get; set; }
    }

    internal sealed record RoutedRequest(
        string Operation,
        IDictionary<string, string> PathVariables,
        IDictionary<string, string> Query,
        IDictionary<string, string> Variables,
        string Body);
}
