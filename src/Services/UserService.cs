using Serilog;

namespace BrireVo.Client.Services
{
    public class UserService
    {
        private readonly ApiClient _apiClient;

        public UserService(ApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        /// <summary>
        /// The logged-in user's profile, or null when the reply failed.
        /// </summary>
        public async Task<UserData?> GetProfileAsync()
        {
            var response = await _apiClient.GetAsync<UserData>("/api/user/profile");
            if (!response.Success)
            {
                Log.Warning("Failed to load profile: {Error}", response.Error);
                return null;
            }

            return response.Data;
        }
    }
}
