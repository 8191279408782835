/*
 * Drives the running User Data service over HTTP and checks its REST answers for the root listing
 * and for creating, updating, reading, querying, deleting and listing items. xUnit gives each test
 * class one ServingFixture shared by its tests, but builds a new class instance for every test, so
 * each RestApiTests test gets new user and application names. Create, Get and Query assert the
 * success status before returning the parsed body, and AssertError checks a failure's status and
 * error name. ItemListTests lists without an application filter, so its counts hold only while its
 * fixture's service stores no other items that bob owns or can see.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace UserData.Tests
{
    /// <summary>
    /// The REST API's jobs and the rules they rest on, through the running service.
    /// </summary>
    public class RestApiTests : IClassFixture<ServingFixture>
    {
        /// <summary>
        /// Relative path of the item collection. The query-items, update-items and delete-items
        /// operations sit beside it under niuserdata/v1.
        /// </summary>
        private const string Items = "niuserdata/v1/items";
        private readonly ServingFixture _api;
        /// <summary>
        /// Random suffixes give each test its own users, so tests sharing one running service
        /// cannot see or change each other's private items.
        /// </summary>
        private readonly string _alice = "alice-" + Guid.NewGuid().ToString("N");
        private readonly string _bob = "bob-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Item puts every item into this application, so a query filtered on it reaches only the
        /// current test's items, which keeps totals such as 4 exact.
        /// </summary>
        private readonly string _application = "app-" + Guid.NewGuid().ToString("N");

        public RestApiTests(ServingFixture api)
        {
            _api = api;
        }

        [Fact]
        public void RootEndpointsListTheOperations()
        {
            // Sent with no user, and the root still answers 200. Item operations answer 401 with
            // UserData.NotLoggedIn in that case.
            var (status, root) = _api.Send(null, HttpMethod.Get, "niuserdata");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("23.5.1.49187", (string)root["version"]);
            Assert.True((bool)root["v1"]["operations"]["createOrUpdateUserDataItems"]["available"]);

            (status, root) = _api.Send(null, HttpMethod.Get, "niuserdata/v1");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(1, (int)root["operations"]["queryUserDataItems"]["version"]);

            // Only v1 is served, so an unknown version path gives 404 with WebServices.NotFound.
            AssertError(_api.Send(null, HttpMethod.Get, "niuserdata/v2"), HttpStatusCode.NotFound, "WebServices.NotFound");
        }

        [Fact]
        public void CreateReturnsTheStoredItems()
        {
            // Item "a" sends visibleToOthers as null and "b" sends true. The stored items come
            // back in request order.
            var created = Create(_alice, Item("a", new { list = new[] { 1, 2 } }), Item("b", "text", true));

            Assert.Equal(2, created.Count);
            var item = created[0];
            // A new id is 24 lowercase hex digits, the string form of a MongoDB ObjectId. Revision
            // starts at 1, createdAt equals updatedAt, and a null visibility is stored as false.
            Assert.Matches("^[0-9a-f]{24}$", (string)item["id"]);
            Assert.Equal(_alice, (string)item["user"]);
            Assert.Equal(1, (long)item["revision"]);
            Assert.Equal((DateTime)item["createdAt"], (DateTime)item["updatedAt"]);
            Assert.False((bool)item["visibleToOthers"]);
            // Object values are compared as JSON trees rather than as text.
            Assert.True(JToken.DeepEquals(JObject.Parse("{\"list\": [1, 2]}"), item["value"]));
            Assert.Equal("text", (string)created[1]["value"]);
            Assert.True((bool)created[1]["visibleToOthers"]);
        }

        [Fact]
        public void CreateRefusesEmptyInvalidAndAnonymousRequests()
        {
            // An empty array has its own named error. The next item has no name or category and
            // only its 400 is checked, and "[{" does not parse. Without a user the create gets
            // 401.
            AssertError(_api.Send(_alice, HttpMethod.Post, Items, new object[0]), HttpStatusCode.BadRequest, "WebServices.NoElementsInJsonArray");
            Assert.Equal(HttpStatusCode.BadRequest, _api.Send(_alice, HttpMethod.Post, Items, new[] { new { application = _application, value = 1 } }).Status);
            Assert.Equal(HttpStatusCode.BadRequest, _api.Send(_alice, HttpMethod.Post, Items, "[{").Status);
            AssertError(_api.Send(null, HttpMethod.Post, Items, new[] { Item("a", 1) }), HttpStatusCode.Unauthorized, "UserData.NotLoggedIn");
        }

        [Fact]
        public void UpdateItemsSetsValueVisibilityAndRevision()
        {
            var id = (string)Create(_alice, Item("a", 1))[0]["id"];

            // With every item succeeding, update-items answers 204 with no body.
            var (status, body) = _api.Send(_alice, HttpMethod.Post, "niuserdata/v1/update-items", new[] { new { id, value = new[] { "x" }, visibleToOthers = true } });
            Assert.Equal(HttpStatusCode.NoContent, status);
            Assert.Null(body);

            var item = Get(_alice, id);
            // One update moves revision 1 to 2, replaces the value, sets visibility and moves
            // updatedAt past createdAt.
            Assert.Equal(2, (long)item["revision"]);
            Assert.Equal("x", (string)item["value"][0]);
            Assert.True((bool)item["visibleToOthers"]);
            Assert.True((DateTime)item["updatedAt"] > (DateTime)item["createdAt"]);
        }

        [Fact]
        public void UpdateItemsChecksOwnerAndExpectedRevision()
        {
            var first = (string)Create(_alice, Item("a", 1))[0]["id"];
            var second = (string)Create(_alice, Item("b", 1))[0]["id"];
            const string update = "niuserdata/v1/update-items";

            // When the only item fails, the call fails with that item's own error. Expected
            // revision 5 against the stored 1 gives 409. Bob updating alice's item gets 400
            // InvalidId, the same answer an unknown id gets.
            AssertError(_api.Send(_alice, HttpMethod.Post, update, new[] { new { id = first, value = 2, expectedRevision = 5 } }),
                HttpStatusCode.Conflict, "UserData.ExpectedRevisionFailed");
            AssertError(_api.Send(_bob, HttpMethod.Post, update, new[] { new { id = first, value = 2 } }), HttpStatusCode.BadRequest, "UserData.InvalidId");

            // Trace: first expects 1 and has 1, so it succeeds. Second expects 2 but has 1, so it
            // gets 409, and "nope" is no valid id. A partly successful call answers 200 with
            // succeeded ids and failed request entries in request order. The failures become inner
            // errors of Skyline.OneOrMoreErrorsOccurred, in that same order.
            var (status, body) = _api.Send(_alice, HttpMethod.Post, update, new object[]
            {
                new { id = first, value = 2, expectedRevision = 1 },
                new { id = second, value = 2, expectedRevision = 2 },
                new { id = "nope", value = 2 },
            });
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(new[] { first }, body["succeeded"].Values<string>());
            Assert.Equal(new[] { second, "nope" }, body["failed"].Select(f => (string)f["id"]));
            Assert.Equal("Skyline.OneOrMoreErrorsOccurred", (string)body["error"]["name"]);
            Assert.Equal(new[] { "UserData.ExpectedRevisionFailed", "UserData.InvalidId" }, body["error"]["innerErrors"].Select(e => (string)e["name"]));
            // The success stands at revision 2 while the failed item stays at 1.
            Assert.Equal(2, (long)Get(_alice, first)["revision"]);
            Assert.Equal(1, (long)Get(_alice, second)["revision"]);
        }

        [Fact]
        public void CreateFollowsTheExpectedRevision()
        {
            // An item with the same application, category and name is updated, not duplicated.
            // Expected revision 0 means the item must not exist, so the first call creates
            // revision 1 and the second gets EntryAlreadyExists. Expected revision 1 then matches
            // and gives 2, and 1 again is stale and gets 409. Giving no expected revision updates
            // unconditionally, to 3.
            Assert.Equal(1, (long)Create(_alice, Item("a", 1, expectedRevision: 0))[0]["revision"]);
            AssertError(_api.Send(_alice, HttpMethod.Post, Items, new[] { Item("a", 2, expectedRevision: 0) }), HttpStatusCode.BadRequest, "UserData.EntryAlreadyExists");
            Assert.Equal(2, (long)Create(_alice, Item("a", 3, expectedRevision: 1))[0]["revision"]);
            AssertError(_api.Send(_alice, HttpMethod.Post, Items, new[] { Item("a", 4, expectedRevision: 1) }), HttpStatusCode.Conflict, "UserData.ExpectedRevisionFailed");
            var updated = Create(_alice, Item("a", 5, false))[0];
            Assert.Equal(3, (long)updated["revision"]);
            Assert.Equal(5, (int)updated["value"]);

            // "b" is new and succeeds. "a" with 0 already exists, and "c" with 1 does not exist,
            // which counts as a revision mismatch. Succeeded entries are the stored items and
            // failed entries the request items, both matched here by name.
            var (status, body) = _api.Send(_alice, HttpMethod.Post, Items, new[] { Item("b", 1), Item("a", 6, expectedRevision: 0), Item("c", 1, expectedRevision: 1) });
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(new[] { "b" }, body["succeeded"].Select(i => (string)i["name"]));
            Assert.Equal(new[] { "a", "c" }, body["failed"].Select(i => (string)i["name"]));
            Assert.Equal(new[] { "UserData.EntryAlreadyExists", "UserData.ExpectedRevisionFailed" }, body["error"]["innerErrors"].Select(e => (string)e["name"]));
            // "a" is still at revision 3, so a failed entry leaves the stored item unchanged.
            Assert.Equal(3, (long)Query(_alice, new { applications = new[] { _application }, names = new[] { "a" } })["items"].Single()["revision"]);
        }

        [Fact]
        public void GetItemShowsOwnAndVisibleItemsOnly()
        {
            var created = Create(_alice, Item("private", 1), Item("shared", 2, true));

            Assert.Equal(1, (int)Get(_alice, (string)created[0]["id"])["value"]);
            // Another user can read an item marked visibleToOthers.
            Assert.Equal(2, (int)Get(_bob, (string)created[1]["id"])["value"]);
            var privateId = (string)created[0]["id"];
            // Reading someone else's private item gets 400 InvalidId with the requested id as its
            // only argument, the same error a malformed id gets.
            var error = AssertError(_api.Send(_bob, HttpMethod.Get, $"{Items}/{privateId}"), HttpStatusCode.BadRequest, "UserData.InvalidId");
            Assert.Equal(new[] { privateId }, error["args"].Values<string>());
            AssertError(_api.Send(_alice, HttpMethod.Get, $"{Items}/not-an-id"), HttpStatusCode.BadRequest, "UserData.InvalidId");
        }

        [Fact]
        public void QueryItemsMatchesCriteriaSortsAndProjects()
        {
            // Alice has one=1, text="5" and other=7 private and five=5 shared. Bob owns bobs=9,
            // private, in the same application.
            var created = Create(_alice, Item("one", 1), Item("five", 5, true), Item("text", "5"), Item("other", 7));
            Create(_bob, Item("bobs", 9));

            // Trace for bob: he sees his own bobs and alice's shared five, and both pass greater
            // than 2. Alice's other=7 passes too but is private. Descending by name gives five,
            // bobs, and the projection leaves only name and value, in that order.
            var result = Query(_bob, new
            {
                applications = new[] { _application },
                categories = new[] { "tests" },
                valueQuery = new[] { new { operation = "GREATER_THAN", comparisonValue = 2 } },
                sortBy = new[] { new { field = "NAME", orderByDescending = true } },
                projection = new[] { "NAME", "VALUE" },
            });
            Assert.Equal(2, (long)result["totalCount"]);
            Assert.Equal("[{\"name\":\"five\",\"value\":5},{\"name\":\"bobs\",\"value\":9}]", result["items"].ToString(Newtonsoft.Json.Formatting.None));

            // All criteria must hold at once: of the two ids, only text also has the name "text"
            // and is private. Its "5" comes back as a string.
            result = Query(_alice, new { ids = new[] { (string)created[0]["id"], (string)created[2]["id"] }, names = new[] { "text" }, visibleToOthers = false });
            Assert.Equal("5", (string)result["items"].Single()["value"]);

            // Leaving out orderByDescending sorts ascending by creation time. Alice sees her four
            // items but not bob's private one, so skip 1, take 2 gives five and text, and
            // totalCount counts every match before paging.
            result = Query(_alice, new { applications = new[] { _application }, sortBy = new[] { new { field = "CREATED_AT" } } }, "?skip=1&take=2");
            Assert.Equal(4, (long)result["totalCount"]);
            Assert.Equal(new[] { "five", "text" }, result["items"].Select(i => (string)i["name"]));

            // take=0 is allowed: it returns no items but still gives the full count.
            result = Query(_alice, new { applications = new[] { _application } }, "?take=0");
            Assert.Equal(4, (long)result["totalCount"]);
            Assert.Empty(result["items"]);
        }

        [Fact]
        public void QueryItemsRefusesBadPagingAndIds()
        {
            // A negative skip or take has its own UserData error, while a take that is not a
            // number fails as a parameter value. A malformed id inside the body gives InvalidId.
            AssertError(QueryResponse(_alice, null, "?skip=-1"), HttpStatusCode.BadRequest, "UserData.SkipCannotBeNegative");
            AssertError(QueryResponse(_alice, null, "?take=-1"), HttpStatusCode.BadRequest, "UserData.TakeCannotBeNegative");
            AssertError(QueryResponse(_alice, null, "?take=many"), HttpStatusCode.BadRequest, "WebServices.InvalidValueForQueryParameter");
            AssertError(QueryResponse(_alice, new { ids = new[] { "bad" } }), HttpStatusCode.BadRequest, "UserData.InvalidId");
        }

        [Fact]
        public void ListReportsALostDatabaseAsAMongoError()
        {
            // A separate ServiceFixture, disposed by the using block, so stopping its database
            // leaves the shared fixture running. The test waits for "listening on" before
            // disposing Mongod.
            using (var fixture = new ServiceFixture())
            {
                fixture.StartService(fixture.ConnectionString.Replace("5000", "500")).WaitForOutput("listening on");
                fixture.Mongod.Dispose();

                var (status, body) = fixture.Send(_alice, HttpMethod.Get, Items);
                // Only the start of the error name is fixed, so any name beginning
                // UserData.MongoConnection passes.
                Assert.Equal(HttpStatusCode.InternalServerError, status);
                Assert.StartsWith("UserData.MongoConnection", (string)body["error"]["name"]);
            }
        }

        [Fact]
        public void QueryComparisonOperatorsOnRevisionAndTimes()
        {
            // All three items start at revision 1. After the two update calls, r1 has revision 1
            // and value 0, r2 has 2 and 1, and r3 has 3 and 2.
            var ids = Create(_alice, Item("r1", 0), Item("r2", 0), Item("r3", 0)).Select(i => (string)i["id"]).ToList();
            _api.Send(_alice, HttpMethod.Post, "niuserdata/v1/update-items", new[] { new { id = ids[1], value = 1 }, new { id = ids[2], value = 1 } });
            _api.Send(_alice, HttpMethod.Post, "niuserdata/v1/update-items", new[] { new { id = ids[2], value = 2 } });
            var second = Get(_alice, ids[1]);

            // Built as a JObject because the criterion's property name changes per call. Sorting
            // by name gives each expected array a fixed order.
            string[] Names(string field, string operation, object value) => Query(_alice, new JObject
            {
                ["applications"] = new JArray(_application),
                [field] = new JArray(new JObject { ["operation"] = operation, ["comparisonValue"] = JToken.FromObject(value) }),
                ["sortBy"] = new JArray(new JObject { ["field"] = "NAME" }),
            })["items"].Select(i => (string)i["name"]).ToArray();

            // Against revision 2, EQUAL gives r2 and NOT_EQUAL gives the other two. The strict
            // operators keep one side, and the inclusive operators add r2.
            Assert.Equal(new[] { "r2" }, Names("revisionQuery", "EQUAL", 2));
            Assert.Equal(new[] { "r1", "r3" }, Names("revisionQuery", "NOT_EQUAL", 2));
            Assert.Equal(new[] { "r1" }, Names("revisionQuery", "LESS_THAN", 2));
            Assert.Equal(new[] { "r3" }, Names("revisionQuery", "GREATER_THAN", 2));
            Assert.Equal(new[] { "r1", "r2" }, Names("revisionQuery", "LESS_THAN_OR_EQUAL", 2));
            Assert.Equal(new[] { "r2", "r3" }, Names("revisionQuery", "GREATER_THAN_OR_EQUAL", 2));
            // Times are compared with r2's own timestamps. Only r1 was created before r2, and r3
            // was updated together with r2 and then again. The value query compares 0, 1 and 2
            // with 1.
            Assert.Equal(new[] { "r1" }, Names("createdAtQuery", "LESS_THAN", (DateTime)second["createdAt"]));
            Assert.Equal(new[] { "r2", "r3" }, Names("updatedAtQuery", "GREATER_THAN_OR_EQUAL", (DateTime)second["updatedAt"]));
            Assert.Equal(new[] { "r2", "r3" }, Names("valueQuery", "GREATER_THAN_OR_EQUAL", 1));
        }

        [Fact]
        public void DeleteItemRemovesOwnItemsOnly()
        {
            var created = Create(_alice, Item("a", 1, true), Item("b", 1));

            // Bob can read alice's shared item but cannot delete it; he gets the same InvalidId as
            // an unknown id gets.
            AssertError(_api.Send(_bob, HttpMethod.Delete, $"{Items}/{created[0]["id"]}"), HttpStatusCode.BadRequest, "UserData.InvalidId");
            // A successful delete answers 204. The item then reads as an invalid id, and its
            // sibling remains.
            Assert.Equal(HttpStatusCode.NoContent, _api.Send(_alice, HttpMethod.Delete, $"{Items}/{created[0]["id"]}").Status);
            AssertError(_api.Send(_alice, HttpMethod.Get, $"{Items}/{created[0]["id"]}"), HttpStatusCode.BadRequest, "UserData.InvalidId");
            Assert.Equal(1, (int)Get(_alice, (string)created[1]["id"])["value"]);
        }

        [Fact]
        public void DeleteItemsReportsEachFailure()
        {
            var ids = Create(_alice, Item("a", 1), Item("b", 1)).Select(i => (string)i["id"]).ToArray();
            const string delete = "niuserdata/v1/delete-items";

            // delete-items takes a bare array of ids. With one success and one failure it answers
            // 200, and the error is that lone failure's InvalidId, not the wrapper.
            var (status, body) = _api.Send(_alice, HttpMethod.Post, delete, new[] { ids[0], "bad" });
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(new[] { ids[0] }, body["succeeded"].Values<string>());
            Assert.Equal(new[] { "bad" }, body["failed"].Values<string>());
            Assert.Equal("UserData.InvalidId", (string)body["error"]["name"]);

            // ids[0] is already gone and "bad" is still malformed, so every item fails and the
            // call answers 400 with the wrapper error.
            AssertError(_api.Send(_alice, HttpMethod.Post, delete, new[] { ids[0], "bad" }), HttpStatusCode.BadRequest, "Skyline.OneOrMoreErrorsOccurred");
            Assert.Equal(HttpStatusCode.NoContent, _api.Send(_alice, HttpMethod.Post, delete, new[] { ids[1] }).Status);
            // Querying by both ids finds nothing, so both deletes took effect.
            Assert.Equal(0, (long)Query(_alice, new { ids })["totalCount"]);
        }

        private object Item(string name, object value, bool? visibleToOthers = null, long? expectedRevision = null)
        {
            // visibleToOthers and expectedRevision stay null unless a test gives them.
            return new { application = _application, category = "tests", name, value, visibleToOthers, expectedRevision };
        }

        private JArray Create(string user, params object[] items)
        {
            var (status, body) = _api.Send(user, HttpMethod.Post, Items, items);
            // Used only where the whole create must succeed. The body is the array of stored
            // items.
            Assert.Equal(HttpStatusCode.Created, status);
            return (JArray)body;
        }

        private JToken Get(string user, string id)
        {
            var (status, body) = _api.Send(user, HttpMethod.Get, $"{Items}/{id}");
            Assert.Equal(HttpStatusCode.OK, status);
            return body;
        }

        private (HttpStatusCode Status, JToken Body) QueryResponse(string user, object query, string paging = "")
        {
            // paging is appended to the path as a query string such as "?skip=1&take=2". The raw
            // response is returned so that failures can be checked.
            return _api.Send(user, HttpMethod.Post, "niuserdata/v1/query-items" + paging, query);
        }

        private JToken Query(string user, object query, string paging = "")
        {
            var (status, body) = QueryResponse(user, query, paging);
            Assert.Equal(HttpStatusCode.OK, status);
            return body;
        }

        private static JToken AssertError((HttpStatusCode Status, JToken Body) response, HttpStatusCode status, string name)
        {
            // The error object is returned so that callers can check more of it, such as its args.
            Assert.Equal(status, response.Status);
            Assert.Equal(name, (string)response.Body["error"]["name"]);
            return response.Body["error"];
        }
    }

    /// <summary>
    /// The list of GET /niuserdata/v1/items, which shows every visible item, on a database of its own.
    /// </summary>
    public class ItemListTests : IClassFixture<ServingFixture>
    {
        private readonly ServingFixture _api;

        public ItemListTests(ServingFixture api)
        {
            _api = api;
        }

        [Fact]
        public void ListShowsVisibleItemsSortedAndPaged()
        {
            // Alice's a and b are shared and her c is private, and bob's d is his own. Bob's list
            // therefore holds d, b and a but never c, so totalCount is 3.
            _api.Send("alice", HttpMethod.Post, "niuserdata/v1/items", new object[]
            {
                new { application = "list", name = "a", value = 1, visibleToOthers = true },
                new { application = "list", name = "b", value = 2, visibleToOthers = true },
                new { application = "list", name = "c", value = 3 },
            });
            _api.Send("bob", HttpMethod.Post, "niuserdata/v1/items", new[] { new { application = "list", name = "d", value = 4 } });

            var (status, body) = _api.Send("bob", HttpMethod.Get, "niuserdata/v1/items?sortBy=NAME&orderByDescending=true");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(3, (long)body["totalCount"]);
            Assert.Equal(new[] { "d", "b", "a" }, body["items"].Select(i => (string)i["name"]));

            (status, body) = _api.Send("bob", HttpMethod.Get, "niuserdata/v1/items?sortBy=NAME&skip=1&take=1");
            Assert.Equal(3, (long)body["totalCount"]);
            Assert.Equal(new[] { "b" }, body["items"].Select(i => (string)i["name"]));

            (status, body) = _api.Send("bob", HttpMethod.Get, "niuserdata/v1/items?sortBy=SIZE");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("WebServices.InvalidQueryParameter", (string)body["error"]["name"]);
        }
    }
}
