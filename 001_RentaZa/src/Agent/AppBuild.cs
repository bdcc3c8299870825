namespace RentaZa.Agent;

/// <summary>Panel'in sürümü: güncelleme denetimi bunu bildirimdeki sürümle karşılaştırır.</summary>
public static class AppBuild
{
    public const string Version = "1.19.89";
}
