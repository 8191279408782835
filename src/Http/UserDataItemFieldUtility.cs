/*
 * Maps each HTTP-side user data item field to the message-library field of the same name. The
 * match is made by name, not by numeric value, so the two enums can order their members
 * differently without breaking the mapping.
 */
using System;
using NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages;
using AmqpUserDataItemField = NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.UserDataItemField;

namespace NationalInstruments.Skyline.UserData.Http
{
    public static class UserDataItemFieldUtility
    {
        public static AmqpUserDataItemField ToAmqpUserDataItemField(UserDataItemField field)
        {
            // The cases list ten fields in alphabetical order; these are the same ten fields that
            // the HTTP item's ShouldSerialize methods check against its projection.
            switch (field)
            {
                case UserDataItemField.Application:
                    return AmqpUserDataItemField.Application;
                case UserDataItemField.Category:
                    return AmqpUserDataItemField.Category;
                case UserDataItemField.CreatedAt:
                    return AmqpUserDataItemField.CreatedAt;
                case UserDataItemField.Id:
                    return AmqpUserDataItemField.Id;
                case UserDataItemField.Name:
                    return AmqpUserDataItemField.Name;
                case UserDataItemField.Revision:
                    return AmqpUserDataItemField.Revision;
                case UserDataItemField.UpdatedAt:
                    return AmqpUserDataItemField.UpdatedAt;
                case UserDataItemField.User:
                    return AmqpUserDataItemField.User;
                case UserDataItemField.Value:
                    return AmqpUserDataItemField.Value;
                case UserDataItemField.VisibleToOthers:
                    return AmqpUserDataItemField.VisibleToOthers;
                // An unmapped value throws InvalidOperationException carrying its text, so a field
                // added to the HTTP enum fails here until it gets a case.
                default:
                    throw new InvalidOperationException("Unrecognized user data item field enum value: " + field.ToString());
            }
        }
    }
}
