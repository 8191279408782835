// Stand-in for the MongoDB server (mongod), used to run and test the User Data service; not the real server.
// The small subset of query matching, sorting, update operators and $group that the service uses.
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace Mongod;

public static class Matcher
{
    public static bool Matches(BsonDocument document, BsonDocument filter)
        => filter == null || filter.All(element => MatchesElement(document, element));

    public static bool Equal(BsonValue a, BsonValue b) => Compare(a, b) == 0;

    public static List<BsonDocument> Sort(IEnumerable<BsonDocument> documents, BsonDocument sort)
    {
        var comparer = Comparer<BsonDocument>.Create((x, y) =>
        {
            foreach (BsonElement key in sort)
            {
                int result = (GetValue(x, key.Name) ?? BsonNull.Value).CompareTo(GetValue(y, key.Name) ?? BsonNull.Value);
                if (result != 0)
                {
                    return key.Value.ToDouble() < 0 ? -result : result;
                }
            }
            return 0;
        });
        return sort == null ? documents.ToList() : documents.OrderBy(d => d, comparer).ToList();
    }

    // Returns an updated copy: update is either operators ($set, $unset, $inc, $setOnInsert) or a replacement.
    public static BsonDocument Apply(BsonDocument original, BsonDocument update, bool isInsert)
    {
        bool hasId = original.TryGetValue("_id", out BsonValue id);
        BsonDocument document;
        if (IsOperatorDocument(update))
        {
            document = original.DeepClone().AsBsonDocument;
            foreach (BsonElement op in update)
            {
                foreach (BsonElement field in op.Value.AsBsonDocument)
                {
                    ApplyOperator(document, op.Name, field, isInsert);
                }
            }
        }
        else
        {
            document = hasId ? new BsonDocument("_id", id) : new BsonDocument();
            foreach (BsonElement element in update)
            {
                document.Set(element.Name, element.Value);
            }
        }
        if (hasId && !Equal(id, document.GetValue("_id", BsonNull.Value)))
        {
            throw new CommandException(66, "ImmutableField", "Performing an update would modify the immutable field '_id'");
        }
        return document;
    }

    // The document an upsert inserts: the filter's equality fields, then the update, then an _id (first).
    public static BsonDocument Upsert(BsonDocument filter, BsonDocument update)
    {
        var seed = new BsonDocument();
        AddEqualityFields(seed, filter);
        BsonDocument document = Apply(seed, update, true);
        if (!document.TryGetValue("_id", out BsonValue id))
        {
            id = ObjectId.GenerateNewId();
        }
        document.Remove("_id");
        document.InsertAt(0, new BsonElement("_id", id));
        return document;
    }

    // $group with $sum and $push accumulators; groups come out in the order they are first seen.
    public static List<BsonDocument> Group(IEnumerable<BsonDocument> documents, BsonDocument spec)
    {
        var groups = new List<BsonDocument>();
        foreach (BsonDocument document in documents)
        {
            BsonValue key = Evaluate(spec.GetValue("_id", BsonNull.Value), document) ?? BsonNull.Value;
            BsonDocument group = groups.FirstOrDefault(g => Equal(g["_id"], key));
            if (group == null)
            {
                groups.Add(group = new BsonDocument("_id", key));
            }
            foreach (BsonElement field in spec.Where(e => e.Name != "_id"))
            {
                BsonElement op = field.Value is BsonDocument d && d.ElementCount == 1 ? d.GetElement(0) : new BsonElement("", 0);
                BsonValue value = Evaluate(op.Value, document);
                BsonValue total = group.GetValue(field.Name, null);
                // Only the $sum and $push accumulators exist here. $avg, $min, $max, $first and
                // the other accumulators that mongod supports throw code 15952.
                group[field.Name] = op.Name switch
                {
                    "$sum" => value != null && value.IsNumeric ? Add(total ?? 0, value) : total ?? 0,
                    "$push" => value == null ? total ?? new BsonArray() : (total as BsonArray ?? new BsonArray()).Add(value),
                    _ => throw new CommandException(15952, "Location15952", "unknown group operator '" + op.Name + "'")
                };
            }
        }
        return groups;
    }

    // Compares values of the same kind only (all numbers are one kind); null when the kinds differ.
    private static int? Compare(BsonValue a, BsonValue b) => Kind(a) == Kind(b) ? a.CompareTo(b) : null;

    private static BsonType Kind(BsonValue value)
        => value.IsNumeric ? BsonType.Double : value.BsonType == BsonType.Symbol ? BsonType.String : value.BsonType;

    private static bool IsOperatorDocument(BsonValue value)
        => value is BsonDocument d && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith('$');

    /// <summary>
    /// Only $and and $or are known as top-level operators. $nor, $expr and similar operators throw
    /// BadValue here, though mongod accepts them.
    /// </summary>
    private static bool MatchesElement(BsonDocument document, BsonElement element) => element.Name switch
    {
        "$and" => element.Value.AsBsonArray.All(f => Matches(document, f.AsBsonDocument)),
        "$or" => element.Value.AsBsonArray.Any(f => Matches(document, f.AsBsonDocument)),
        _ when element.Name.StartsWith('$') => throw new CommandException(2, "BadValue", "unknown operator " + element.Name),
        _ when IsOperatorDocument(element.Value)
            => element.Value.AsBsonDocument.All(op => MatchesOperator(Resolve(document, element.Name), op.Name, op.Value)),
        _ => EqualsAny(Resolve(document, element.Name), element.Value)
    };

    /// <summary>
    /// Only $eq, $ne, $in, $nin, $exists and the four range operators are handled. Operators such
    /// as $regex, $elemMatch, $all, $size, $type or $not throw BadValue in this stub, while mongod
    /// evaluates them.
    /// </summary>
    private static bool MatchesOperator(List<BsonValue> values, string op, BsonValue operand) => op switch
    {
        "$eq" => EqualsAny(values, operand),
        "$ne" => !EqualsAny(values, operand),
        "$in" => operand.AsBsonArray.Any(v => EqualsAny(values, v)),
        "$nin" => !operand.AsBsonArray.Any(v => EqualsAny(values, v)),
        "$exists" => values.Count > 0 == operand.ToBoolean(),
        "$gt" => values.Any(v => Compare(v, operand) > 0),
        "$gte" => values.Any(v => Compare(v, operand) >= 0),
        "$lt" => values.Any(v => Compare(v, operand) < 0),
        "$lte" => values.Any(v => Compare(v, operand) <= 0),
        _ => throw new CommandException(2, "BadValue", "unknown operator: " + op)
    };

    private static bool EqualsAny(List<BsonValue> values, BsonValue operand)
        => (operand.IsBsonNull && values.Count == 0) || values.Any(v => Equal(v, operand));

    // All values a dotted path reaches: arrays of documents are searched element by element,
    // and an array at the end of the path contributes itself and its elements.
    private static List<BsonValue> Resolve(BsonDocument document, string path)
    {
        var values = new List<BsonValue>();
        Collect(document, path.Split('.'), 0, values);
        return values;
    }

    private static void Collect(BsonValue current, string[] parts, int index, List<BsonValue> values)
    {
        if (index == parts.Length)
        {
            values.Add(current);
            values.AddRange(current as BsonArray ?? new BsonArray());
        }
        else if (current is BsonArray array)
        {
            if (int.TryParse(parts[index], out int position) && position >= 0 && position < array.Count)
            {
                Collect(array[position], parts, index + 1, values);
            }
            foreach (BsonValue item in array.Where(v => v.IsBsonDocument))
            {
                Collect(item, parts, index, values);
            }
        }
        else if (current is BsonDocument document && document.TryGetValue(parts[index], out BsonValue child))
        {
            Collect(child, parts, index + 1, values);
        }
    }

    private static BsonValue GetValue(BsonDocument document, string path)
    {
        BsonValue current = document;
        foreach (string part in path.Split('.'))
        {
            current = current == null ? null : Child(current, part);
        }
        return current;
    }

    private static BsonValue Child(BsonValue container, string name)
    {
        if (container is BsonDocument document)
        {
            return document.GetValue(name, null);
        }
        bool isIndex = int.TryParse(name, out int position) && position >= 0;
        return container is BsonArray array && isIndex && position < array.Count ? array[position] : null;
    }

    private static void ApplyOperator(BsonDocument document, string op, BsonElement field, bool isInsert)
    {
        BsonValue current = GetValue(document, field.Name);
        // Only $set, $setOnInsert, $unset and $inc are supported. Other update operators such as
        // $push, $addToSet, $min, $max or $rename fail with FailedToParse here, whereas mongod
        // applies them.
        BsonValue value = op switch
        {
            "$set" => field.Value,
            "$setOnInsert" => isInsert ? field.Value : current,
            "$unset" => null,
            "$inc" => Add(current ?? 0, field.Value),
            _ => throw new CommandException(9, "FailedToParse", "Unknown modifier: " + op)
        };
        if ((object)value != current)
        {
            SetValue(document, field.Name, value);
        }
    }

    // Sets a dotted path, creating sub-documents as needed, or removes it when value is null.
    private static void SetValue(BsonDocument document, string path, BsonValue value)
    {
        string[] parts = path.Split('.');
        BsonValue current = document;
        for (int i = 0; i < parts.Length - 1 && current != null; i++)
        {
            BsonValue child = Child(current, parts[i]);
            if (child == null && value != null && current is BsonDocument parent)
            {
                parent.Add(parts[i], child = new BsonDocument());
            }
            current = child;
        }
        string last = parts[parts.Length - 1];
        if (current is BsonDocument target)
        {
            if (value == null)
            {
                target.Remove(last);
            }
            else
            {
                target.Set(last, value);
            }
        }
        else if (current is BsonArray && Child(current, last) != null)
        {
            current.AsBsonArray[int.Parse(last)] = value ?? BsonNull.Value;
        }
        else if (value != null)
        {
            throw new CommandException(28, "PathNotViable", "Cannot create field '" + last + "' in path '" + path + "'");
        }
    }

    private static BsonValue Add(BsonValue a, BsonValue b)
    {
        if (!a.IsNumeric || !b.IsNumeric)
        {
            throw new CommandException(14, "TypeMismatch", "Cannot apply $inc to a non-numeric value");
        }
        if (a.IsDecimal128 || b.IsDecimal128)
        {
            return new BsonDecimal128(new Decimal128(a.ToDecimal() + b.ToDecimal()));
        }
        if (a.IsDouble || b.IsDouble)
        {
            return new BsonDouble(a.ToDouble() + b.ToDouble());
        }
        long sum = a.ToInt64() + b.ToInt64();
        return a.IsInt64 || b.IsInt64 || sum != (int)sum ? new BsonInt64(sum) : new BsonInt32((int)sum);
    }

    private static void AddEqualityFields(BsonDocument seed, BsonDocument filter)
    {
        foreach (BsonElement element in filter)
        {
            if (element.Name == "$and")
            {
                foreach (BsonValue part in element.Value.AsBsonArray)
                {
                    AddEqualityFields(seed, part.AsBsonDocument);
                }
            }
            else if (!element.Name.StartsWith('$') && !IsOperatorDocument(element.Value))
            {
                SetValue(seed, element.Name, element.Value);
            }
            else if (!element.Name.StartsWith('$') && element.Value.AsBsonDocument.TryGetValue("$eq", out BsonValue eq))
            {
                SetValue(seed, element.Name, eq);
            }
        }
    }

    // Group expressions: "$field.path", a document of expressions (missing fields left out), or a constant.
    private static BsonValue Evaluate(BsonValue expression, BsonDocument document)
    {
        if (expression.IsString && expression.AsString.StartsWith('$'))
        {
            return GetValue(document, expression.AsString.Substring(1));
        }
        if (expression is BsonDocument spec)
        {
            var result = new BsonDocument();
            foreach (BsonElement element in spec)
            {
                BsonValue value = Evaluate(element.Value, document);
                if (value != null)
                {
                    result.Add(element.Name, value);
                }
            }
            return result;
        }
        return expression;
    }
}
