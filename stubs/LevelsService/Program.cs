// Stand-in for the levels service that GexLevelsIndicator calls in live mode. The real service
// is outside code that can't be had here, and its POST /session/create is the licence check:
// this stand-in refuses every licence, always. It issues no session token, and no key or
// setting makes it accept, so /extension/levels is never reached through it.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GexLevels.LevelsService
{
    public static class LevelsServiceApp
    {
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateSlimBuilder(args).Build();
            app.MapPost("/session/create", () =>
                Results.Json(new { error = "license not accepted" }, statusCode: StatusCodes.Status403Forbidden));
            return app;
        }

        public static void Main(string[] args) => Create(args).Run();
    }
}
