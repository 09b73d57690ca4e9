using System.Runtime.CompilerServices;
using IxterelBackend;

namespace EvsaZo.Tests.Support;

/// <summary>
/// The backend stand-in shared by the whole test run. IxterelApiService reads IXTEREL_API_URL once
/// per process, so the server starts, and the variable points at it, as the test assembly loads.
/// </summary>
public static class Backend
{
    public const string AdminKey = "clave-de-pruebas";

    public static BackendStandIn Server { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Start()
    {
        Server = BackendStandIn.Start();
        Server.AdminKey = AdminKey;
        Environment.SetEnvironmentVariable("IXTEREL_API_URL", Server.BaseUri.ToString());
    }
}
