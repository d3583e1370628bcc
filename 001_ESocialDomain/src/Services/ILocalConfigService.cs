/*
 * Reads local config data, flags for production and restricted production, the current Version and
 * the remote Info.
 */
using System;

using ESocial.Domain.Models;

namespace ESocial.Domain.Services
{
    public interface ILocalConfigService
    {
        LocalConfigData GetData();
        bool IsProducao { get; }
        bool IsProducaoRestrita { get; }
        Version CurrentVersion { get; }
        Info RemoteInfo { get; }
    }
}
