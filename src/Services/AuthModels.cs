/*
 * Defines the data shapes used for authentication. AuthResponseData and UserData map server JSON
 * keys to properties through JsonPropertyName attributes, and AuthResult is a plain result holder.
 * None of the types has behavior; they only carry values between the server response and the code
 * that reads them.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// Response from login and signup
    /// </summary>
    public class AuthResponseData
    {
        /// <summary>
        /// The login response uses camelCase keys here, while UserData below maps snake_case keys
        /// for the same kinds of values, so neither type can be parsed from the other's JSON.
        /// </summary>
        [JsonPropertyName("token")]
        public string Token { get; set; }

        [JsonPropertyName("userId")]
        public int UserId { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; }

        [JsonPropertyName("isAdmin")]
        public bool IsAdmin { get; set; }

        /// <summary>
        /// Nullable, so a missing or null subscription date in the JSON leaves the property null
        /// rather than DateTime.MinValue.
        /// </summary>
        [JsonPropertyName("subscriptionStartDate")]
        public DateTime? SubscriptionStartDate { get; set; }

        [JsonPropertyName("subscriptionEndDate")]
        public DateTime? SubscriptionEndDate { get; set; }

        /// <summary>
        /// Full user data
        /// </summary>
        public UserData User { get; set; }

        /// <summary>
        /// Indicates if 2FA is required for login
        /// </summary>
        public bool Requires2FA { get; set; }
    }

    /// <summary>
    /// User account data
    /// </summary>
    public class UserData
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; }

        [JsonPropertyName("email")]
        public string Email { get; set; }

        /// <summary>
        /// A key that does not match this attribute is ignored by default, which leaves the
        /// property null instead of throwing.
        /// </summary>
        [JsonPropertyName("tiktok_username")]
        public string TikTokUsername { get; set; }

        [JsonPropertyName("is_admin")]
        public bool IsAdmin { get; set; }

        [JsonPropertyName("is_active")]
        public bool IsActive { get; set; }

        [JsonPropertyName("subscription_start_date")]
        public DateTime? SubscriptionStartDate { get; set; }

        [JsonPropertyName("subscription_end_date")]
        public DateTime? SubscriptionEndDate { get; set; }
    }

    /// <summary>
    /// Result wrapper for authentication operations
    /// </summary>
    public class AuthResult
    {
        /// <summary>
        /// Carries no JSON attributes and no logic; Success, Message and Error are independent
        /// properties, so keeping them consistent is up to whoever fills the object.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Error { get; set; }
        public string Token { get; set; }
        public UserData User { get; set; }
        public bool Requires2FA { get; set; }
        public int UserId { get; set; }
        public string Username { get; set; }
    }
}
