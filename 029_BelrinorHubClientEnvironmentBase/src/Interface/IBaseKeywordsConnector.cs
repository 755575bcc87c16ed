/*
 * Declares asynchronous keyword operations: a global keyword list that is added to, renamed and
 * deleted by its text, and per-container assignment keyed by container Guid and keyword text.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Belrinor.Hub.ClientEnvironment.BaseConnector.Model;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Interface
{
    public interface IBaseKeywordsConnector
    {
        Task<bool> Add(string keyword);
        Task<List<Keyword>> Get(Guid containerId);
        Task<List<Keyword>> GetAll();
        Task<bool> Delete(string keyword);
        Task<bool> Rename(string keywordOld, string keywordNew);
        Task<bool> Assign(Guid containerId, string keyword);
        Task<bool> Unassign(Guid containerId, string keyword);
    }
}
