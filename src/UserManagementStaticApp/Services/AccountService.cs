/*
 * Keeps the agent name and user id in memory and mirrors each one to local storage under its own
 * key. Initialize reads both back from storage, so it has to run before the properties are read
 * after a page reload. The setters change memory first and then storage, and Logout blanks memory
 * and then removes both keys.
 */
using System;
using System.Threading.Tasks;

namespace UserManagementStaticApp.Services
{
    public class AccountService : IAccountService
    {
        private ILocalStorageService _localStorageService;
        public string AgentName { get; private set; }
        public string UserId { get; private set; }
        private string _agentKey = "agentName";
        private string _userIdKey = "userId";

        public AccountService(ILocalStorageService localStorageService)
        {
            _localStorageService = localStorageService;
        }

        public async Task Initialize()
        {
            AgentName = await this._localStorageService.GetItem<string>(_agentKey);
            UserId = await this._localStorageService.GetItem<string>(_userIdKey);
        }

        public async Task Logout()
        {
            // Logout leaves empty strings in memory. A later Initialize reads the removed keys as
            // the storage default, which is null with LocalStorageService. Code that checks for
            // "no user" should accept both values.
            AgentName = string.Empty;
            UserId = string.Empty;

            await _localStorageService.RemoveItem(_agentKey);
            await _localStorageService.RemoveItem(_userIdKey);
        }

        public async Task SetAgentName(string agentName)
        {
            // The property already holds the new value if the storage write that follows throws.
            AgentName = agentName;
            await this._localStorageService.SetItem(_agentKey, agentName);
        }

        public async Task SetUserId(string userId)
        {
            UserId = userId;
            await this._localStorageService.SetItem(_userIdKey, userId);
        }
    }
}
