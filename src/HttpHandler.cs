/*
 * Serves the user-data HTTP endpoints by turning request bodies and parameters into message-bus
 * items and passing them to UserDataService under the caller's user ID, which comes from the
 * REMOTE_USER request variable. Handlers reply in one of two ways: they write a response straight
 * to request.SendResponse and return null, or they return an object for the web framework to
 * serialize. For the bulk create, update and delete calls, a service error is first converted by
 * ToHttpError. If at least one item succeeded, a partial-success object is returned; otherwise
 * SendErrorResponse writes the error. The UserDataHttpHandler built in the constructor is owned
 * here, and Shutdown and Dispose are forwarded to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NationalInstruments.Internal;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Errors;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using NationalInstruments.Skyline.UserData.Extensions;
using NationalInstruments.Skyline.UserData.Http;
using NationalInstruments.Skyline.UserData.Model;
using ErrorEntry = NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.ErrorEntry;

namespace NationalInstruments.Skyline.UserData
{
    public class HttpHandler : IDisposable, IUserDataWebService
    {
        /// <summary>
        /// Key in request.Data.Variables that holds the caller's user ID; the item handlers reply
        /// with NotLoggedIn when it is missing or empty.
        /// </summary>
        public const string RemoteUser = "REMOTE_USER";
        private readonly UserDataHttpHandler _httpHandler;
        private readonly UserDataService _service;
        private readonly TracePoint _infoPoint;
        private bool _disposed;

        public HttpHandler(UserDataService service)
        {
            // This object is passed as the final constructor argument, and the created handler's
            // lifetime is tied to this class through Shutdown and Dispose.
            _httpHandler = new UserDataHttpHandler(service.MessageService, service.WorkSubscriber, service.InstanceSubscriber, this);
            _service = service;
            // A single trace point is shared by all handlers for their informational log lines.
            _infoPoint = service.TraceLogger.MakeTracePoint("HttpInfo");
        }

        RootEndpointResponse IUserDataWebService.RootEndpoint(IHttpRequest request)
        {
            // Performs no login check, so any caller can read the version and the V1 operation
            // list.
            return new RootEndpointResponse { Version = VersionInfo.FileVersion, V1 = new V1Operations() };
        }

        V1Operations IUserDataWebService.RootEndpointWithVersion(IHttpRequest request, string version)
        {
            // Matching is case-insensitive through ToUpperInvariant, so "v1" and "V1" both
            // succeed; any other value sends NotFound and returns null.
            if (version.ToUpperInvariant() == "V1")
                return new V1Operations();

            request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.NotFound)));
            return null;
        }

        CreateOrUpdateUserDataItemsPartialSuccessResponse IUserDataWebService.CreateOrUpdateUserDataItems(IHttpRequest request, List<CreateOrUpdateUserDataItem> createOrUpdateUserDataItems)
        {
            _service.TraceLogger.Log(_infoPoint, "Create or update user data items request received");

            // A null list and a list with no usable entries both produce the same
            // NoElementsInJsonArray error naming the parameter.
            if (createOrUpdateUserDataItems == null)
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.NoElementsInJsonArray, "createOrUpdateUserDataItems")));
                return null;
            }

            // Null entries are skipped by the ?. operator, and DropNulls removes them. For
            // example, three entries with one null give two items, while [null] gives an empty
            // list and is rejected below.
            var items = createOrUpdateUserDataItems.Select(r => r?.ToAmqpCreateOrUpdateUserDataItem()).DropNulls().ToList();
            if (items == null || !items.Any())
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.NoElementsInJsonArray, "createOrUpdateUserDataItems")));
                return null;
            }

            // The login check comes after body validation, so an anonymous caller who sends an
            // empty array gets NoElementsInJsonArray rather than NotLoggedIn.
            if (!request.Data.Variables.TryGetValue(RemoteUser, out var userId) || string.IsNullOrEmpty(userId))
            {
                request.SendResponse(new HttpResponse(new Error(UserDataErrorCodes.NotLoggedIn)));
                return null;
            }

            // On full success the converted items are sent as 201 Created right away, and null is
            // returned because the response has already been written.
            var error = _service.CreateOrUpdateUserDataItems(userId, items, out var succeeded, out var failed);
            if (error == null)
            {
                var result = succeeded.Select(i => i.ToHttpUserDataItem()).ToList();
                request.SendResponse(HttpResponse.Json(HttpStatusCode.Created, result));
                return null;
            }

            var httpError = ToHttpError(error);

            // A partial-success body is returned only when at least one item succeeded; failed
            // items are turned back into their HTTP request shape so the caller can see which
            // inputs were rejected.
            if (succeeded != null && succeeded.Any())
            {
                return new CreateOrUpdateUserDataItemsPartialSuccessResponse
                {
                    Succeeded = succeeded.Select(i => i.ToHttpUserDataItem()).ToList(),
                    Failed = failed.Select(i => new CreateOrUpdateUserDataItem(i)).ToList(),
                    Error = httpError
                };
            }

            // When nothing succeeded, only the error is sent, with a status taken from its error
            // code.
            SendErrorResponse(request, httpError);

            return null;
        }

        UpdateUserDataItemsPartialSuccessResponse IUserDataWebService.UpdateUserDataItems(IHttpRequest request, List<UpdateUserDataItem> updateUserDataItems)
        {
            _service.TraceLogger.Log(_infoPoint, "Create or update user data items request received");

            if (updateUserDataItems == null)
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.NoElementsInJsonArray, "updateUserDataItems")));
                return null;
            }

            // Conversion works the same way as in create: null entries are dropped, and an
            // all-null list is rejected as empty.
            var items = updateUserDataItems.Select(r => r?.ToAmqpUpdateUserDataItem()).DropNulls().ToList();
            if (items == null || !items.Any())
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.NoElementsInJsonArray, "updateUserDataItems")));
                return null;
            }

            if (!request.Data.Variables.TryGetValue(RemoteUser, out var userId) || string.IsNullOrEmpty(userId))
            {
                request.SendResponse(new HttpResponse(new Error(UserDataErrorCodes.NotLoggedIn)));
                return null;
            }

            var error = _service.UpdateUserDataItems(userId, items, out var succeeded, out var failed);
            if (error == null)
            {
                // Full success on update sends 204 No Content with no body, whereas create returns
                // the stored items.
                request.SendResponse(HttpResponse.NoContent);
                return null;
            }

            var httpError = ToHttpError(error);

            if (succeeded != null && succeeded.Any())
            {
                return new UpdateUserDataItemsPartialSuccessResponse
                {
                    Succeeded = succeeded,
                    Failed = failed.Select(i => new UpdateUserDataItem(i)).ToList(),
                    Error = httpError
                };
            }

            SendErrorResponse(request, httpError);

            return null;
        }

        void IUserDataWebService.DeleteUserDataItem(IHttpRequest request, string id)
        {
            _service.TraceLogger.Log(_infoPoint, $"Attempting to delete user data item with ID {id}");

            if (!request.Data.Variables.TryGetValue(RemoteUser, out var userId) || string.IsNullOrEmpty(userId))
            {
                request.SendResponse(new HttpResponse(new Error(UserDataErrorCodes.NotLoggedIn)));
                return;
            }

            // A single ID is wrapped in a one-element list and goes through the bulk delete. The
            // succeeded and failed lists are ignored, and any error is sent in full.
            var error = _service.DeleteUserDataItems(userId, new List<string> { id }, out var succeeded, out var failed);
            if (error == null)
            {
                request.SendResponse(HttpResponse.NoContent);
                return;
            }

            var httpError = ToHttpError(error);

            SendErrorResponse(request, httpError);
        }

        DeleteUserDataItemsPartialSuccessResponse IUserDataWebService.DeleteUserDataItems(IHttpRequest request, List<string> items)
        {
            // Validation runs before the log line below because items.Count would throw on a null
            // list.
            if (items == null || !items.Any())
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.NoElementsInJsonArray, "items")));
                return null;
            }

            _service.TraceLogger.Log(_infoPoint, $"Deleting {items.Count} user data items.");

            if (!request.Data.Variables.TryGetValue(RemoteUser, out var userId) || string.IsNullOrEmpty(userId))
            {
                request.SendResponse(new HttpResponse(new Error(UserDataErrorCodes.NotLoggedIn)));
                return null;
            }

            var error = _service.DeleteUserDataItems(userId, items, out var succeeded, out var failed);
            if (error == null)
            {
                request.SendResponse(HttpResponse.NoContent);
                return null;
            }

            var httpError = ToHttpError(error);

            if (succeeded != null && succeeded.Any())
            {
                return new DeleteUserDataItemsPartialSuccessResponse
                {
                    Succeeded = succeeded,
                    Failed = failed,
                    Error = httpError
                };
            }

            SendErrorResponse(request, httpError);

            return null;
        }

        UserDataItem IUserDataWebService.GetUserDataItem(IHttpRequest request, string id)
        {
            // An empty or null ID is rejected before the login check is made.
            if (string.IsNullOrEmpty(id))
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.InvalidValueForQueryParameter, "id")));
                return null;
            }

            if (!request.Data.Variables.TryGetValue(RemoteUser, out var userId) || string.IsNullOrEmpty(userId))
            {
                request.SendResponse(new HttpResponse(new Error(UserDataErrorCodes.NotLoggedIn)));
                return null;
            }

            var error = _service.GetUserDataItem(userId, id, out var item);
            if (error != null)
            {
                // The service error is wrapped directly in HttpResponse rather than going through
                // ToHttpError, since there are no per-item results here.
                request.SendResponse(new HttpResponse(error));
                return null;
            }

            return item.ToHttpUserDataItem();
        }

        QueryUserDataItemsResponse IUserDataWebService.GetUserDataItems(IHttpRequest request, int skip, int? take, string sortBy, bool orderByDescending)
        {
            _service.TraceLogger.Log(_infoPoint, $"Get user data items request received, skip: {skip}, take: {take}");

            IEnumerable<UserDataItemModel> items;
            long totalCount;

            if (!request.Data.Variables.TryGetValue(RemoteUser, out var userId) || string.IsNullOrEmpty(userId))
            {
                request.SendResponse(new HttpResponse(new Error(UserDataErrorCodes.NotLoggedIn)));
                return null;
            }

            var query = new UserDataItemQueryObject();

            // A null sortBy leaves query.SortBy unset, and orderByDescending is then ignored.
            if (sortBy != null)
            {
                UserDataItemSortField sortableField;

                // Matching is exact and case-sensitive: "NAME" selects Name, but "name" falls to
                // the default case and sends InvalidQueryParameter for sortBy.
                switch (sortBy)
                {
                    case "ID":
                        sortableField = UserDataItemSortField.Id;
                        break;

                    case "USER":
                        sortableField = UserDataItemSortField.User;
                        break;

                    case "APPLICATION":
                        sortableField = UserDataItemSortField.Application;
                        break;

                    case "CATEGORY":
                        sortableField = UserDataItemSortField.Category;
                        break;

                    case "NAME":
                        sortableField = UserDataItemSortField.Name;
                        break;

                    case "VISIBLE_TO_OTHERS":
                        sortableField = UserDataItemSortField.VisibleToOthers;
                        break;

                    case "REVISION":
                        sortableField = UserDataItemSortField.Revision;
                        break;

                    case "CREATED_AT":
                        sortableField = UserDataItemSortField.CreatedAt;
                        break;

                    case "UPDATED_AT":
                        sortableField = UserDataItemSortField.UpdatedAt;
                        break;

                    default:
                        request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.InvalidQueryParameter, "sortBy")));
                        return null;
                }

                var sortDefinition = new UserDataItemSortDefinitionObject { Field = sortableField, OrderByDescending = orderByDescending };

                // Only one sort definition is ever built here, so sorting is by a single field.
                query.SortBy = new List<UserDataItemSortDefinitionObject> { sortDefinition };
            }

            var amqpQuery = query.ToAmqpUserDataItemQuery();

            // skip and take go to the service without being checked here; a null take is passed on
            // as null.
            var error = _service.QueryUserDataItems(userId, amqpQuery, skip, take, out items, out totalCount);

            // This is logged before the error check, so a failed query still logs whatever count
            // the service wrote to totalCount.
            _service.TraceLogger.Log(_infoPoint, $"Found {totalCount} user data items which match the query parameters");

            if (error != null)
            {
                request.SendResponse(new HttpResponse(error));
                return null;
            }

            return new QueryUserDataItemsResponse
            {
                Items = items.Select(r => r.ToHttpUserDataItem()).ToList(),
                TotalCount = totalCount
            };
        }

        QueryUserDataItemsResponse IUserDataWebService.QueryUserDataItems(IHttpRequest request, UserDataItemQueryObject queryUserDataItems, int skip, int? take)
        {
            _service.TraceLogger.Log(_infoPoint, $"Query user data items request received, skip: {skip}, take: {take}");

            IEnumerable<UserDataItemModel> items;
            long totalCount;

            if (!request.Data.Variables.TryGetValue(RemoteUser, out var userId) || string.IsNullOrEmpty(userId))
            {
                request.SendResponse(new HttpResponse(new Error(UserDataErrorCodes.NotLoggedIn)));
                return null;
            }

            // A missing request body sends a null query to the service instead of being rejected.
            var amqpQuery = queryUserDataItems?.ToAmqpUserDataItemQuery();

            var error = _service.QueryUserDataItems(userId, amqpQuery, skip, take, out items, out totalCount);

            _service.TraceLogger.Log(_infoPoint, $"Found {totalCount} user data items which match the query parameters");

            if (error != null)
            {
                request.SendResponse(new HttpResponse(error));
                return null;
            }

            return new QueryUserDataItemsResponse
            {
                Items = items.Select(r => r.ToHttpUserDataItem(queryUserDataItems?.Projection)).ToList(),
                TotalCount = totalCount
            };
        }

        public void Shutdown()
        {
            // Stops the inner handler but does not set _disposed, so Dispose may still be called
            // afterwards.
            _httpHandler.Shutdown();
        }

        private HttpError ToHttpError(ErrorEntry errorEntry)
        {
            // Unwraps an aggregate error. With exactly one inner error, that inner error's name,
            // args and message are returned on their own. With zero or several, the outer error is
            // kept and each inner error is attached through ErrorCode.Lookup. Any other error name
            // is copied as it is. ResourceId and ResourceType are always null.
            if (errorEntry.Name.Equals(SkylineErrorCodes.OneOrMoreErrorsOccurred.ToString(), StringComparison.Ordinal))
            {
                // The first inner error is all we want. We just want empty value fields.
                if (errorEntry.InnerErrors.Count == 1)
                {
                    // FirstOrDefault cannot return null here, because the count was just checked
                    // to be one.
                    var innerError = errorEntry.InnerErrors.FirstOrDefault();
                    return new HttpError { Name = innerError.Name, Args = innerError.Args, Message = innerError.Message, ResourceId = null, ResourceType = null };
                }

                var error = new HttpError { Name = errorEntry.Name, Args = errorEntry.Args, Message = errorEntry.Message, ResourceId = null, ResourceType = null };

                foreach (var innerError in errorEntry.InnerErrors)
                    error.AddInnerError(new Error(ErrorCode.Lookup(innerError.Name), innerError.Message, innerError.Args), null, null);

                return error;
            }

            return new HttpError { Name = errorEntry.Name, Args = errorEntry.Args, Message = errorEntry.Message, ResourceId = null, ResourceType = null };
        }

        private void SendErrorResponse(IHttpRequest request, HttpError httpError)
        {
            // The Error is rebuilt only to find the HTTP status of the named code; when the lookup
            // yields no Code, the status falls back to 500 InternalServerError, and the body wraps
            // the original HttpError.
            var error = new Error(ErrorCode.Lookup(httpError.Name), httpError.Message, httpError.Args);
            request.SendResponse(HttpResponse.Json(error.Code?.HttpStatusCode ?? HttpStatusCode.InternalServerError, new ErrorResponse(httpError)));
        }

        protected virtual void Dispose(bool disposing)
        {
            // _disposed makes repeated calls do nothing, and a call with disposing false releases
            // nothing.
            if (disposing && !_disposed)
            {
                _httpHandler.Dispose();
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
