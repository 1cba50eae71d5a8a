using CalvoVan.Examples;

// One example per part no program reaches: dotnet run --project examples/CalvoVan.Examples -- <part> [arguments]
var rest = args.Skip(1).ToArray();
switch (args.FirstOrDefault())
{
    case "diagnostics": await DiagnosticsExample.RunAsync(rest); break;
    case "proxy": await ProxyExample.RunAsync(rest); break;
    case "security": await SecurityAndStorage.RunAsync(rest); break;
    case "wfp": await WfpExample.RunAsync(rest); break;
    default: Console.WriteLine("parts: diagnostics, proxy, security, wfp"); return 1;
}
return 0;
