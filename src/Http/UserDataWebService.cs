using System.Collections.Generic;
using System.Net;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;

namespace NationalInstruments.Skyline.UserData.Http
{
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public interface IUserDataWebService
    {
        /// <summary>
        /// Create or update one or more user data items
        /// </summary>
        /// <returns>CreateOrUpdateUserDataItemsPartialSuccessResponse</returns>
        [HttpResponseData(HttpStatusCode.OK)]
        [HttpAuth]
        CreateOrUpdateUserDataItemsPartialSuccessResponse CreateOrUpdateUserDataItems (IHttpRequest request, [HttpRequestData] List<CreateOrUpdateUserDataItem> createOrUpdateUserDataItems);
        
        /// <summary>
        /// Delete a user data item by ID
        /// </summary>
        /// <param name="id">The ID of the item to delete</param>
        [HttpResponseData(HttpStatusCode.NoContent)]
        [HttpAuth]
        void DeleteUserDataItem (IHttpRequest request, string id);
        
        /// <summary>
        /// Delete one or more user data items by ID
        /// </summary>
        /// <param name="items">List of IDs of the items to delete</param>
        /// <returns>DeleteUserDataItemsPartialSuccessResponse</returns>
        [HttpResponseData(HttpStatusCode.OK)]
        [HttpAuth]
        DeleteUserDataItemsPartialSuccessResponse DeleteUserDataItems (IHttpRequest request, [HttpRequestData] List<string> items);
        
        /// <summary>
        /// Get a user data item by ID
        /// </summary>
        /// <param name="id">The ID of the item to get</param>
        /// <returns>UserDataItem</returns>
        [HttpResponseData(HttpStatusCode.OK)]
        [HttpAuth]
        UserDataItem GetUserDataItem (IHttpRequest request, string id);
        
        /// <summary>
        /// Gets all user data items with default query options that are visible to the caller
        /// </summary>
        /// <param name="skip">The number of items to skip. (optional, default to 0)</param>
        /// <param name="take">The number of items to take (up to and including). (optional)</param>
        /// <param name="sortBy">Sort field (optional)</param>
        /// <param name="orderByDescending">Sort highest to lowest if true, lowest to highest if false. (optional, default to false)</param>
        /// <returns>QueryUserDataItemsResponse</returns>
        [HttpResponseData(HttpStatusCode.OK)]
        [HttpAuth]
        QueryUserDataItemsResponse GetUserDataItems (IHttpRequest request, int skip = 0, int? take = null, string sortBy = null, bool orderByDescending = false);
        
        /// <summary>
        /// Query user data items
        /// </summary>
        /// <param name="skip">The number of items to skip. (optional, default to 0)</param>
        /// <param name="take">The number of items to take (up to and including). (optional)</param>
        /// <returns>QueryUserDataItemsResponse</returns>
        [HttpResponseData(HttpStatusCode.OK)]
        [HttpAuth]
        QueryUserDataItemsResponse QueryUserDataItems (IHttpRequest request, [HttpRequestData] UserDataItemQueryObject queryUserDataItems, int skip = 0, int? take = null);
        
        /// <returns>RootEndpointResponse</returns>
        [HttpResponseData(HttpStatusCode.OK)]
        RootEndpointResponse RootEndpoint (IHttpRequest request);
        
        /// <returns>V1Operations</returns>
        [HttpResponseData(HttpStatusCode.OK)]
        V1Operations RootEndpointWithVersion (IHttpRequest request, string version);
        
        /// <summary>
        /// Update one or more user data items
        /// </summary>
        /// <returns>UpdateUserDataItemsPartialSuccessResponse</returns>
        [HttpResponseData(HttpStatusCode.OK)]
        [HttpAuth]
        UpdateUserDataItemsPartialSuccessResponse UpdateUserDataItems (IHttpRequest request, [HttpRequestData] List<UpdateUserDataItem> updateUserDataItems);
        
    }
}
