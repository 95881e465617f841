using System.Text.Json.Serialization;

namespace TokensUsage.Contracts;

public enum AccountPlan
{
  [JsonStringEnumMemberName("unknown")]
  Unknown,
  [JsonStringEnumMemberName("pro")]
  Pro,
  [JsonStringEnumMemberName("max")]
  Max,
  [JsonStringEnumMemberName("ultra")]
  Ultra,
  [JsonStringEnumMemberName("ultra_verified")]
  UltraVerified,
  [JsonStringEnumMemberName("api")]
  Api,
}
