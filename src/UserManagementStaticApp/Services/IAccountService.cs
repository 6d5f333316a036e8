/*
 * Contract for the current agent name and user id, with async calls to load, set and clear them.
 */
using System.Threading.Tasks;

namespace UserManagementStaticApp.Services
{
    public interface IAccountService
    {
        string AgentName { get; }
        string UserId { get; }
        Task Initialize();
        Task SetAgentName(string agentName);
        Task SetUserId(string userId);
        Task Logout();
        
    }
}
