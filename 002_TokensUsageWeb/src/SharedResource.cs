namespace TokensUsage.Web;

/// <summary>Marker type of the dashboard's texts: SharedResource.resx (pt-BR) and SharedResource.en.resx.</summary>
public sealed class SharedResource
{
}
