/*
 * Translates the HTTP-side query operation enum into the message-library query operation enum; the
 * integer and JSON query objects call it when building their message-bus queries.
 */
using AmqpQueryOperation = NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.QueryOperation;
using System;

namespace NationalInstruments.Skyline.UserData.Http
{
    public static class QueryOperationUtility
    {
        public static AmqpQueryOperation ToAmqpQueryOperation(QueryOperation operation)
        {
            switch (operation)
            {
                case QueryOperation.Equal:
                    return AmqpQueryOperation.Equal;
                case QueryOperation.GreaterThan:
                    return AmqpQueryOperation.GreaterThan;
                case QueryOperation.GreaterThanOrEqual:
                    return AmqpQueryOperation.GreaterThanOrEqual;
                case QueryOperation.LessThan:
                    return AmqpQueryOperation.LessThan;
                case QueryOperation.LessThanOrEqual:
                    return AmqpQueryOperation.LessThanOrEqual;
                case QueryOperation.NotEqual:
                    return AmqpQueryOperation.NotEqual;
                // Any value without a case, such as a number cast into the enum, throws instead of
                // falling back to some operation, so a new operation needs its own case here.
                default:
                    throw new InvalidOperationException("Unrecognized query operation enum value: " + operation.ToString());
            }
        }
    }
}
