/*
 * Points the application's data and config folders at a unique temporary root before any test
 * runs. It then initialises the database and the catalogue there. Parallel test execution is
 * turned off because every test shares this one database.
 */
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SktTakip.Tests;

// Testler gerçek kullanıcı klasörlerine dokunmaz: kullanıcı klasörleri geçici bir klasöre yönlendirilir.
internal static class Ortam
{
    /// <summary>
    /// A new Guid per run keeps each run's files apart from earlier runs.
    /// </summary>
    public static readonly string Kok = Path.Combine(Path.GetTempPath(), "skt_testleri_" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The module initializer runs before any test code, so the variables are set before
    /// Database.Init resolves its file path.
    /// </summary>
    [ModuleInitializer]
    internal static void Hazirla()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Kok, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Kok, "config"));
        Database.Init();
        BarkodKatalog.Init();
    }
}
