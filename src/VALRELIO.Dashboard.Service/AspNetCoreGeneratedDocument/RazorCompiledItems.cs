// Registers the precompiled views of this folder with MVC (one RazorCompiledItem per view, as the Razor SDK does for .cshtml files).
using Microsoft.AspNetCore.Razor.Hosting;

[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Dashboard_BusChildren), "mvc.1.0.view", "/Views/Dashboard/BusChildren.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Dashboard_DailySelectionHistory), "mvc.1.0.view", "/Views/Dashboard/DailySelectionHistory.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Dashboard_Notes), "mvc.1.0.view", "/Views/Dashboard/Notes.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Operations_Kind), "mvc.1.0.view", "/Views/Operations/Kind.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Operations_KindProfil), "mvc.1.0.view", "/Views/Operations/KindProfil.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Operations_Ausfall), "mvc.1.0.view", "/Views/Operations/Ausfall.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Operations_Belegung), "mvc.1.0.view", "/Views/Operations/Belegung.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Operations_Codes), "mvc.1.0.view", "/Views/Operations/Codes.cshtml")]
