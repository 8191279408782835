/*
 * Converts the HTTP sort field enum to the message-library sort field enum, one explicit case per
 * member, so a sort definition parsed from a request can be forwarded in the message-library form.
 */
using System;

namespace NationalInstruments.Skyline.UserData.Http
{
    /// <summary>
    /// Conversion utilities for UserDataItemSortField
    /// </summary>
    public static class UserDataItemSortFieldUtility
    {
        /// <summary>
        /// An explicit case for each member ties the mapping to member names rather than numeric
        /// values, so either enum can be renumbered without changing the result.
        /// </summary>
        public static NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.UserDataItemSortField ToAmqpUserDataItemSortField(UserDataItemSortField field)
        {
            switch(field)
            {
                // Only Id maps to a target that is spelled differently (ID); each other member
                // maps to the value of the same name.
                case UserDataItemSortField.Id:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.UserDataItemSortField.ID;
                case UserDataItemSortField.User:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.UserDataItemSortField.User;
                case UserDataItemSortField.Application:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.UserDataItemSortField.Application;
                case UserDataItemSortField.Category:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.UserDataItemSortField.Category;
                case UserDataItemSortField.Name:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.UserDataItemSortField.Name;
                case UserDataItemSortField.VisibleToOthers:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.UserDataItemSortField.VisibleToOthers;
                case UserDataItemSortField.Revision:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.UserDataItemSortField.Revision;
                case UserDataItemSortField.CreatedAt:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.UserDataItemSortField.CreatedAt;
                case UserDataItemSortField.UpdatedAt:
                    return NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.UserDataItemSortField.UpdatedAt;
                // Reached for any integer cast to the enum that is not a declared member, such as
                // (UserDataItemSortField)42; ToString then puts "42" in the message.
                default:
                    throw new InvalidOperationException("Unrecognized user data item sort field enum value: " + field.ToString());
            }
        }
    }
}
