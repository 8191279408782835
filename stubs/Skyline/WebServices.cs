// Stand-in for NI's Skyline platform library NationalInstruments.Skyline.SkylineUtilities (web services), written for running the User Data service.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Reflection;
using MongoDB.Bson;
using NationalInstruments.Skyline.MessageBus;
using Newtonsoft.Json;
using BsonJsonOutputMode = MongoDB.Bson.IO.JsonOutputMode;
using BsonJsonWriterSettings = MongoDB.Bson.IO.JsonWriterSettings;

namespace NationalInstruments.Skyline.SkylineUtilities.Http
{
    public class Operation
    {
        [JsonProperty("available")]
        public bool Available { get; set; }

        [JsonProperty("version")]
        public int Version { get; set; }
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.WebServices
{
    public interface IHttpRequest
    {
        RequestData Data { get; }

        void SendResponse(HttpResponse response);
    }

    public class RequestData
    {
        public IDictionary<string, string> Variables { get; set; } = new Dictionary<string, string>();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HttpResponseDataAttribute : Attribute
    {
        public HttpResponseDataAttribute(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HttpAuthAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class HttpRequestDataAttribute : Attribute
    {
    }

    public class HttpResponse
    {
        public HttpResponse(Error error)
        {
            StatusCode = error?.Code?.HttpStatusCode ?? HttpStatusCode.InternalServerError;
            Body = JsonConvert.SerializeObject(new ErrorResponse(HttpError.FromError(error)), JsonSettings.Output);
        }

        private HttpResponse(HttpStatusCode statusCode, string body)
        {
            StatusCode = statusCode;
            Body = body;
        }

        public static HttpResponse NoContent
        {
            get { return new HttpResponse(HttpStatusCode.NoContent, null); }
        }

        public HttpStatusCode StatusCode { get; }

        public string Body { get; }

        public static HttpResponse Json(HttpStatusCode status, object body)
        {
            return new HttpResponse(status, body == null ? null : JsonConvert.SerializeObject(body, JsonSettings.Output));
        }
    }

    public class HttpError
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("code")]
        public int Code
        {
            get { return ErrorCode.Lookup(Name)?.Code ?? 0; }
        }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("args")]
        public List<string> Args { get; set; }

        [JsonProperty("resourceType")]
        public string ResourceType { get; set; }

        [JsonProperty("resourceId")]
        public string ResourceId { get; set; }

        [JsonProperty("innerErrors")]
        public List<HttpError> InnerErrors { get; } = new List<HttpError>();

        public void AddInnerError(Error error, string resourceId, string resourceType)
        {
            InnerErrors.Add(FromError(error, resourceId, resourceType));
        }

        internal static HttpError FromError(Error error, string resourceId = null, string resourceType = null)
        {
            return new HttpError { Name = error?.Code?.ToString(), Message = error?.Message, Args = error?.Args, ResourceId = resourceId, ResourceType = resourceType };
        }
    }

    public class ErrorResponse
    {
        public ErrorResponse(HttpError error)
        {
            Error = error;
        }

        [JsonProperty("error")]
        public HttpError Error { get; }
    }

    public static class WebServicesErrorCodes
    {
        public static readonly ErrorCode NotFound = ErrorCode.Register(
            "WebServices", "NotFound", "The requested resource was not found.", HttpStatusCode.NotFound, -251200);

        public static readonly ErrorCode NoElementsInJsonArray = ErrorCode.Register(
            "WebServices", "NoElementsInJsonArray", "The JSON array '{0}' has no elements.", HttpStatusCode.BadRequest, -251201);

        public static readonly ErrorCode InvalidValueForQueryParameter = ErrorCode.Register(
            "WebServices", "InvalidValueForQueryParameter", "Invalid value for the parameter '{0}'.", HttpStatusCode.BadRequest, -251202);

        public static readonly ErrorCode InvalidQueryParameter = ErrorCode.Register(
            "WebServices", "InvalidQueryParameter", "Invalid query parameter '{0}'.", HttpStatusCode.BadRequest, -251203);

        internal static readonly ErrorCode InvalidRequestBody = ErrorCode.Register(
            "WebServices", "InvalidRequestBody", "The request body is not valid: {0}", HttpStatusCode.BadRequest, -251204);

        internal static readonly ErrorCode InternalError = ErrorCode.Register(
            "WebServices", "InternalError", "An internal error occurred: {0}", HttpStatusCode.InternalServerError, -251205);
    }

    public class HttpHandler<T> : IDisposable where T : class
    {
        private readonly MessageService _messageService;
        private readonly MessageSubscriber _workSubscriber;
        private readonly T _target;
        private bool _subscribed;

        public HttpHandler(MessageService messageService, MessageSubscriber workSubscriber, MessageSubscriber instanceSubscriber, T target)
        {
            _messageService = messageService;
            _workSubscriber = workSubscriber;
            _target = target;
            _messageService.Subscribe(_workSubscriber, HandleRequest);
            _subscribed = true;
        }

        public void Shutdown()
        {
            if (_subscribed)
            {
                _subscribed = false;
                _messageService.Unsubscribe(_workSubscriber);
            }
        }

        public void Dispose()
        {
            Shutdown();
        }

        private HttpResponse HandleRequest(RoutedRequest routed)
        {
            var method = typeof(T).GetMethod(routed.Operation);
            if (method == null)
            {
                return new HttpResponse(new Error(WebServicesErrorCodes.InternalError, $"no operation '{routed.Operation}'"));
            }

            var request = new HttpRequest(routed.Variables);
            var parameters = method.GetParameters();
            var arguments = new object[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                if (parameter.ParameterType == typeof(IHttpRequest))
                {
                    arguments[i] = request;
                }
                else if (parameter.GetCustomAttribute<HttpRequestDataAttribute>() != null)
                {
                    try
                    {
                        arguments[i] = string.IsNullOrWhiteSpace(routed.Body)
                            ? DefaultValue(parameter)
                            : JsonConvert.DeserializeObject(routed.Body, parameter.ParameterType, JsonSettings.Input) ?? DefaultValue(parameter);
                    }
                    catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is ArgumentException)
                    {
                        return new HttpResponse(new Error(WebServicesErrorCodes.InvalidRequestBody, ex.Message));
                    }
                }
                else if ((routed.PathVariables.TryGetValue(parameter.Name, out var text) || routed.Query.TryGetValue(parameter.Name, out text)) && text.Length > 0)
                {
                    if (!TryConvert(text, parameter.ParameterType, out arguments[i]))
                    {
                        return new HttpResponse(new Error(WebServicesErrorCodes.InvalidValueForQueryParameter, parameter.Name));
                    }
                }
                else
                {
                    arguments[i] = DefaultValue(parameter);
                }
            }

            object result;
            try
            {
                result = method.Invoke(_target, arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                Console.Error.WriteLine($"[HttpHandler] ERROR {routed.Operation} failed: {ex.InnerException}");
                return new HttpResponse(new Error(WebServicesErrorCodes.InternalError, ex.InnerException.Message));
            }

            if (request.Response != null)
            {
                return request.Response;
            }

            var status = method.GetCustomAttribute<HttpResponseDataAttribute>()?.StatusCode ?? HttpStatusCode.OK;
            return HttpResponse.Json(status, result);
        }

        private static object DefaultValue(ParameterInfo parameter)
        {
            var type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
            if (parameter.HasDefaultValue && parameter.DefaultValue != null)
            {
                return type.IsEnum ? Enum.ToObject(type, parameter.DefaultValue) : parameter.DefaultValue;
            }

            return type == parameter.ParameterType && type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        private static bool TryConvert(string text, Type parameterType, out object value)
        {
            var type = Nullable.GetUnderlyingType(parameterType) ?? parameterType;
            value = text;
            if (type.IsEnum)
            {
                return Enum.TryParse(type, text, true, out value) && Enum.IsDefined(type, value);
            }

            try
            {
                value = type == typeof(bool) ? bool.Parse(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException)
            {
                return false;
            }
        }

        private sealed class HttpRequest : IHttpRequest
        {
            public HttpRequest(IDictionary<string, string> variables)
            {
                Data = new RequestData { Variables = new Dictionary<string, string>(variables) };
            }

            public RequestData Data { get; }

            public HttpResponse Response { get; private set; }

            public void SendResponse(HttpResponse response)
            {
                Response = response;
            }
        }
    }

    internal static class JsonSettings
    {
        public static readonly JsonSerializerSettings Output = new JsonSerializerSettings
        {
            Converters = new List<JsonConverter> { new BsonValueConverter() }
        };

        public static readonly JsonSerializerSettings Input = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None
        };

        private sealed class BsonValueConverter : JsonConverter<BsonValue>
        {
            private static readonly BsonJsonWriterSettings RelaxedJson = new BsonJsonWriterSettings { OutputMode = BsonJsonOutputMode.RelaxedExtendedJson };

            public override bool CanRead
            {
                get { return false; }
            }

            public override void WriteJson(JsonWriter writer, BsonValue value, JsonSerializer serializer)
            {
                writer.WriteRawValue(value.ToJson(RelaxedJson));
            }

            public override BsonValue ReadJson(JsonReader reader, Type objectType, BsonValue existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
