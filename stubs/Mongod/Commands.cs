// Stand-in for the MongoDB server (mongod), used to run and test the User Data service; not the real server.
// Holds the in-memory databases and cursors and runs the few commands the service's driver calls send.
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace Mongod;

public class CommandException(int code, string codeName, string message) : Exception(message)
{
    public int Code => code;

    public string CodeName => codeName;
}

public class Commands
{
    private readonly object _lock = new object();
    private readonly Dictionary<string, List<BsonDocument>> _collections = new(); // keyed by "db.collection"
    private readonly Dictionary<long, (string Ns, Queue<BsonDocument> Pending)> _cursors = new();
    private long _nextCursorId = 1000;

    public BsonDocument Execute(string db, BsonDocument command, int connectionId)
    {
        try
        {
            lock (_lock)
            {
                return Dispatch(db, command, connectionId);
            }
        }
        catch (Exception e)
        {
            var failure = e as CommandException ?? new CommandException(1, "InternalError", e.Message);
            return new BsonDocument
            {
                { "ok", 0.0 }, { "errmsg", failure.Message }, { "code", failure.Code }, { "codeName", failure.CodeName }
            };
        }
    }

    // The command name is the first key; its value is usually the collection name.
    private BsonDocument Dispatch(string db, BsonDocument command, int connectionId)
    {
        string commandName = command.ElementCount > 0 ? command.GetElement(0).Name : "";
        string name = command.ElementCount > 0 && command[0].IsString ? command[0].AsString : "";
        // Any command outside this list fails with CommandNotFound. hello, buildInfo and
        // getLastError answer with fixed values, such as a 6.0.0 version, a writable primary and
        // no last error, rather than the state of a real server.
        return commandName.ToLowerInvariant() switch
        {
            "hello" or "ismaster" => Ok(new BsonDocument
            {
                { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 },
                { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow }, { "connectionId", connectionId },
                { "minWireVersion", 0 }, { "maxWireVersion", 17 }
            }),
            "buildinfo" => Ok(new BsonDocument { { "version", "6.0.0" }, { "versionArray", new BsonArray { 6, 0, 0, 0 } } }),
            "getlasterror" => Ok(new BsonDocument { { "err", BsonNull.Value }, { "n", 0 } }),
            "ping" or "endsessions" => Ok(new BsonDocument()),
            "createindexes" => CreateIndexes(db, name),
            "drop" => Drop(db, name),
            "find" => Find(db, name, command),
            "getmore" => GetMore(command),
            "killcursors" => KillCursors(command),
            "insert" => Insert(db, name, command),
            "update" => Update(db, name, command),
            "delete" => Delete(db, name, command),
            "findandmodify" => FindAndModify(db, name, command),
            "aggregate" => Aggregate(db, name, command),
            "listcollections" => ListCollections(db, command),
            "renamecollection" => RenameCollection(name, command.GetValue("to", "").AsString, Flag(command, "dropTarget")),
            _ => throw new CommandException(59, "CommandNotFound", "no such command: '" + commandName + "'")
        };
    }

    private static BsonDocument Ok(BsonDocument reply) => reply.Add("ok", 1.0);

    private static bool Flag(BsonDocument document, string name) => document.GetValue(name, false).ToBoolean();

    private static BsonDocument Doc(BsonDocument document, string name) => document.GetValue(name, null) as BsonDocument;

    private static BsonArray Array(BsonDocument document, string name)
        => document.GetValue(name, null) as BsonArray ?? new BsonArray();

    private BsonDocument CreateIndexes(string db, string name)
    {
        // Index specifications are ignored, and the call only makes sure the collection exists. No
        // secondary or unique index is built or enforced here, unlike mongod, so the only
        // uniqueness kept is the _id check in Store.
        Collection(db, name, true);
        return Ok(new BsonDocument());
    }

    private BsonDocument Drop(string db, string name)
    {
        _collections.Remove(db + "." + name);
        return Ok(new BsonDocument("ns", db + "." + name));
    }

    private List<BsonDocument> Collection(string db, string name, bool create)
    {
        if (!_collections.TryGetValue(db + "." + name, out List<BsonDocument> collection) && create)
        {
            _collections[db + "." + name] = collection = new List<BsonDocument>();
        }
        return collection;
    }

    private void Store(string db, string name, BsonDocument document)
    {
        List<BsonDocument> collection = Collection(db, name, true);
        if (collection.Any(d => Matcher.Equal(d["_id"], document["_id"])))
        {
            throw new CommandException(11000, "DuplicateKey", "E11000 duplicate key error collection: " + db + "." + name
                + " index: _id_ dup key: " + new BsonDocument("_id", document["_id"]));
        }
        collection.Add(document);
    }

    private static List<BsonDocument> Matching(List<BsonDocument> collection, BsonDocument filter, bool justOne)
        => collection.Where(d => Matcher.Matches(d, filter)).Take(justOne ? 1 : int.MaxValue).ToList();

    private List<BsonDocument> Query(string db, string name, BsonDocument filter, BsonDocument sort)
        => Matcher.Sort(Matching(Collection(db, name, false) ?? new List<BsonDocument>(), filter, false), sort);

    // Replies with up to batchSize documents and keeps a cursor while some are left over.
    private BsonDocument Batch(string ns, Queue<BsonDocument> pending, int batchSize, long id = 0, string field = "firstBatch")
    {
        var batch = new BsonArray();
        while (pending.Count > 0 && batch.Count < batchSize)
        {
            batch.Add(pending.Dequeue());
        }
        if (pending.Count == 0)
        {
            _cursors.Remove(id);
            id = 0;
        }
        else if (id == 0)
        {
            id = _nextCursorId++;
            _cursors[id] = (ns, pending);
        }
        return Ok(new BsonDocument("cursor", new BsonDocument { { "id", id }, { "ns", ns }, { field, batch } }));
    }

    private static int CursorBatchSize(BsonDocument command)
        => (Doc(command, "cursor") ?? new BsonDocument()).GetValue("batchSize", 101).ToInt32();

    private BsonDocument Find(string db, string name, BsonDocument command)
    {
        long limit = command.GetValue("limit", 0).ToInt64();
        bool single = limit < 0 || Flag(command, "singleBatch");
        int batchSize = command.GetValue("batchSize", single ? int.MaxValue : 101).ToInt32();
        // Only filter, sort, skip, limit, batchSize and singleBatch are read. A projection in the
        // command is ignored and whole documents come back, whereas mongod returns only the
        // projected fields.
        IEnumerable<BsonDocument> result = Query(db, name, Doc(command, "filter"), Doc(command, "sort"))
            .Skip(command.GetValue("skip", 0).ToInt32())
            .Take(limit == 0 ? int.MaxValue : (int)Math.Abs(limit));
        var pending = new Queue<BsonDocument>(single ? result.Take(batchSize) : result);
        return Batch(db + "." + name, pending, single ? int.MaxValue : batchSize);
    }

    private BsonDocument KillCursors(BsonDocument command)
    {
        // The reply lists cursorsKilled only, while mongod also reports cursorsNotFound,
        // cursorsAlive and cursorsUnknown.
        var killed = new BsonArray(Array(command, "cursors").Where(id => _cursors.Remove(id.ToInt64())));
        return Ok(new BsonDocument("cursorsKilled", killed));
    }

    private BsonDocument GetMore(BsonDocument command)
    {
        long id = command[0].ToInt64();
        if (!_cursors.TryGetValue(id, out (string Ns, Queue<BsonDocument> Pending) cursor))
        {
            throw new CommandException(43, "CursorNotFound", "cursor id " + id + " not found");
        }
        int batchSize = command.GetValue("batchSize", 0).ToInt32();
        // Without a batchSize this stub stops each getMore batch at 101 documents. mongod's
        // getMore has no such default count and fills a batch up to its size limit.
        return Batch(cursor.Ns, cursor.Pending, batchSize > 0 ? batchSize : 101, id, "nextBatch");
    }

    // Runs each statement of an insert/update/delete; failures become writeErrors and, when ordered, stop the rest.
    private static BsonDocument Write(BsonDocument command, string field, Func<BsonDocument, int, int> apply)
    {
        bool ordered = command.GetValue("ordered", true).ToBoolean();
        BsonArray statements = Array(command, field);
        var errors = new BsonArray();
        int n = 0;
        for (int i = 0; i < statements.Count && (errors.Count == 0 || !ordered); i++)
        {
            try
            {
                n += apply(statements[i].AsBsonDocument, i);
            }
            catch (CommandException e)
            {
                errors.Add(new BsonDocument { { "index", i }, { "code", e.Code }, { "errmsg", e.Message } });
            }
        }
        return errors.Count > 0 ? new BsonDocument { { "n", n }, { "writeErrors", errors } } : new BsonDocument("n", n);
    }

    private BsonDocument Insert(string db, string name, BsonDocument command)
    {
        return Ok(Write(command, "documents", (document, index) =>
        {
            if (!document.Contains("_id"))
            {
                document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            }
            Store(db, name, document);
            return 1;
        }));
    }

    private BsonDocument Delete(string db, string name, BsonDocument command)
    {
        List<BsonDocument> collection = Collection(db, name, false) ?? new List<BsonDocument>();
        return Ok(Write(command, "deletes", (spec, index) =>
        {
            List<BsonDocument> matches = Matching(collection, Doc(spec, "q"), spec.GetValue("limit", 0).ToInt32() == 1);
            matches.ForEach(match => collection.Remove(match));
            return matches.Count;
        }));
    }

    private BsonDocument Update(string db, string name, BsonDocument command)
    {
        var upserted = new BsonArray();
        int modified = 0;
        BsonDocument reply = Write(command, "updates", (spec, index) =>
        {
            List<BsonDocument> collection = Collection(db, name, false) ?? new List<BsonDocument>();
            BsonDocument filter = Doc(spec, "q") ?? new BsonDocument();
            BsonDocument update = Doc(spec, "u") ?? throw new CommandException(9, "FailedToParse", "u must be a document");
            List<BsonDocument> matches = Matching(collection, filter, !Flag(spec, "multi"));
            if (matches.Count == 0 && Flag(spec, "upsert"))
            {
                BsonDocument document = Matcher.Upsert(filter, update);
                Store(db, name, document);
                upserted.Add(new BsonDocument { { "index", index }, { "_id", document["_id"] } });
                return 1;
            }
            foreach (BsonDocument match in matches)
            {
                BsonDocument updated = Matcher.Apply(match, update, false);
                if (!updated.Equals(match))
                {
                    collection[collection.IndexOf(match)] = updated;
                    modified++;
                }
            }
            return matches.Count;
        });
        reply["nModified"] = modified;
        if (upserted.Count > 0)
        {
            reply["upserted"] = upserted;
        }
        return Ok(reply);
    }

    private BsonDocument FindAndModify(string db, string name, BsonDocument command)
    {
        BsonDocument filter = Doc(command, "query") ?? new BsonDocument();
        // A fields projection in the command is ignored here, so value holds the whole document,
        // unlike mongod, which returns only the requested fields.
        BsonDocument match = Query(db, name, filter, Doc(command, "sort")).FirstOrDefault();
        BsonDocument update = Doc(command, "update");
        List<BsonDocument> collection = Collection(db, name, false);
        var lastError = new BsonDocument("n", match == null ? 0 : 1);
        BsonDocument result = match;
        if (Flag(command, "remove"))
        {
            collection?.Remove(match);
        }
        else if (update == null)
        {
            throw new CommandException(9, "FailedToParse", "Either an update or remove=true must be specified");
        }
        else if (match != null)
        {
            BsonDocument updated = Matcher.Apply(match, update, false);
            collection[collection.IndexOf(match)] = updated;
            lastError["updatedExisting"] = true;
            result = Flag(command, "new") ? updated : match;
        }
        else if (Flag(command, "upsert"))
        {
            BsonDocument document = Matcher.Upsert(filter, update);
            Store(db, name, document);
            lastError.Set("n", 1).Add("updatedExisting", false).Add("upserted", document["_id"]);
            result = Flag(command, "new") ? document : null;
        }
        else
        {
            lastError["updatedExisting"] = false;
        }
        return Ok(new BsonDocument { { "lastErrorObject", lastError }, { "value", (BsonValue)result ?? BsonNull.Value } });
    }

    private BsonDocument Aggregate(string db, string name, BsonDocument command)
    {
        List<BsonDocument> documents = Query(db, name, null, null);
        foreach (BsonValue stage in Array(command, "pipeline"))
        {
            BsonElement element = stage.AsBsonDocument.GetElement(0);
            // Only $match, $sort, $skip, $limit and $group stages run, each named by its stage
            // document's first key. Any other stage, such as $project or $lookup, fails with code
            // 40324 here, while mongod supports them.
            documents = element.Name switch
            {
                "$match" => Matching(documents, element.Value.AsBsonDocument, false),
                "$sort" => Matcher.Sort(documents, element.Value.AsBsonDocument),
                "$skip" => documents.Skip(element.Value.ToInt32()).ToList(),
                "$limit" => documents.Take(element.Value.ToInt32()).ToList(),
                "$group" => Matcher.Group(documents, element.Value.AsBsonDocument),
                _ => throw new CommandException(40324, "Location40324", "Unrecognized pipeline stage " + element.Name)
            };
        }
        return Batch(db + "." + name, new Queue<BsonDocument>(documents), CursorBatchSize(command));
    }

    private BsonDocument ListCollections(string db, BsonDocument command)
    {
        IEnumerable<BsonDocument> infos = _collections.Keys.Where(ns => ns.StartsWith(db + ".", StringComparison.Ordinal))
            .Select(ns => new BsonDocument { { "name", ns.Substring(db.Length + 1) }, { "type", "collection" },
                { "options", new BsonDocument() }, { "info", new BsonDocument("readOnly", false) } });
        var result = new Queue<BsonDocument>(infos.Where(info => Matcher.Matches(info, Doc(command, "filter"))));
        return Batch(db + ".$cmd.listCollections", result, CursorBatchSize(command));
    }

    // Sent to admin as { renameCollection: "db.from", to: "db.to" }.
    private BsonDocument RenameCollection(string from, string to, bool dropTarget)
    {
        if (!_collections.TryGetValue(from, out List<BsonDocument> documents))
        {
            throw new CommandException(26, "NamespaceNotFound", "Source collection " + from + " does not exist");
        }
        if (!to.Contains('.'))
        {
            throw new CommandException(73, "InvalidNamespace", "Invalid target namespace: " + to);
        }
        if (!dropTarget && _collections.ContainsKey(to))
        {
            throw new CommandException(48, "NamespaceExists", "target namespace exists");
        }
        _collections.Remove(from);
        _collections[to] = documents;
        return Ok(new BsonDocument());
    }
}
