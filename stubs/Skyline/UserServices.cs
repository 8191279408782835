// Stand-in for NI's Skyline platform library NationalInstruments.Skyline.MessageBus (user services), written for running
// the User Data service; session keys and users are kept in memory.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus.Auth;

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    public interface IUserServicesFacadeFactory
    {
        IUserServicesFacade CreateWithLongWaitAndRetryPolicy();
    }

    public interface IUserServicesFacade
    {
        Task<string> GetSessionKeyAsync(string apiKey, AuthPolicy[] policies);

        Task CreateOrUpdateUserAsync(string apiKey, string niuaId, string firstName, string lastName, string email);
    }

    public sealed record UserRecord(string NiuaId, string FirstName, string LastName, string Email);

    public class UserServicesFacadeFactory : IUserServicesFacadeFactory
    {
        private readonly object _lock = new object();
        private readonly HashSet<string> _sessionKeys = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<UserRecord> _users = new List<UserRecord>();
        private readonly ITraceLogger _logger;
        private readonly TracePoint _tracePoint;

        public UserServicesFacadeFactory(ITraceLogger logger)
        {
            _logger = logger;
            _tracePoint = logger?.MakeTracePoint("UserService");
        }

        public IUserServicesFacade CreateWithLongWaitAndRetryPolicy()
        {
            return new UserServicesFacade(this);
        }

        private string IssueSessionKey()
        {
            var key = Guid.NewGuid().ToString("N");
            lock (_lock)
            {
                _sessionKeys.Add(key);
            }

            return key;
        }

        private void CreateOrUpdateUser(string sessionKey, UserRecord user)
        {
            lock (_lock)
            {
                if (sessionKey == null || !_sessionKeys.Contains(sessionKey))
                {
                    throw new SkylineException("The session key was not issued by the user service.");
                }

                _users.RemoveAll(u => u.NiuaId == user.NiuaId);
                _users.Add(user);
            }

            _logger?.Log(_tracePoint, $"User service: created or updated user {user.NiuaId} (first name: {user.FirstName}, last name: {user.LastName}, email: {user.Email})");
        }

        private sealed class UserServicesFacade : IUserServicesFacade
        {
            private readonly UserServicesFacadeFactory _factory;

            public UserServicesFacade(UserServicesFacadeFactory factory)
            {
                _factory = factory;
            }

            public Task<string> GetSessionKeyAsync(string apiKey, AuthPolicy[] policies)
            {
                return Task.FromResult(_factory.IssueSessionKey());
            }

            public Task CreateOrUpdateUserAsync(string apiKey, string niuaId, string firstName, string lastName, string email)
            {
                try
                {
                    _factory.CreateOrUpdateUser(apiKey, new UserRecord(niuaId, firstName, lastName, email));
                    return Task.CompletedTask;
                }
                catch (SkylineException ex)
                {
                    return Task.FromException(ex);
                }
            }
        }
    }
}
