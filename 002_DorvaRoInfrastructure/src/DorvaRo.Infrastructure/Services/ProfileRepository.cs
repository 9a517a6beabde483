using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Infrastructure.Services
{
    [SupportedOSPlatform("windows")]
    public sealed class ProfileRepository : IProfileRepository
    {
        private readonly ProfileStore _store;
        private readonly object _lock = new object();

        public ProfileRepository(string filePath = null)
        {
            _store = new ProfileStore(filePath);
        }

        public Task<List<ConnectionProfile>> GetAllAsync(CancellationToken ct = default)
        {
            lock (_lock)
            {
                _store.Load();
                return Task.FromResult(_store.Profiles.ToList());
            }
        }

        public Task<ConnectionProfile> GetByIdAsync(Guid id, CancellationToken ct = default)
        {
            lock (_lock)
            {
                _store.Load();
                return Task.FromResult(_store.Get(id));
            }
        }

        public Task SaveAsync(ConnectionProfile profile, CancellationToken ct = default)
        {
            lock (_lock)
            {
                _store.Load();
                _store.Upsert(profile);
                return Task.CompletedTask;
            }
        }

        /// <summary>Saved secrets that failed to decrypt this session (see <see cref="ProfileStore.UnreadableSecretCount"/>).</summary>
        public int UnreadableSecretCount
        {
            get
            {
                lock (_lock)
                {
                    return _store.UnreadableSecretCount;
                }
            }
        }

        public Task DeleteAsync(Guid id, CancellationToken ct = default)
        {
            lock (_lock)
            {
                _store.Load();
                _store.Delete(id);
                return Task.CompletedTask;
            }
        }
    }
}
