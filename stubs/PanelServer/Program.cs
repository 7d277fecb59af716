// STAND-IN for the company's web panel (its api.php), which can't be had here. Runs and tests start it
// on 127.0.0.1:  dotnet stubs/PanelServer/bin/Debug/net8.0/PanelServer.dll --urls http://127.0.0.1:5080 --seed stubs/PanelServer/seed.json
// State lives in memory, read at start from the seed file (users, passwords, departments, company
// contacts, each user's SIP account).
//
// The API (what PanelSync speaks): POST /api.php?acao=<nome> with a JSON body; after "login" the header
// "Authorization: Bearer <token>". Answers {"ok":true, ...} or {"ok":false,"erro":"texto"} (401 when the
// token is not valid). Actions whose name starts with "admin_" need a user with "admin": true.
//
// EXTENSION POINT for the other files of this project (Chat.cs, Avisos.cs, ...): implement in your file
//     public sealed partial class PanelState { partial void MapChat(WebApplication app) { ... } }   (or MapAvisos)
// and register there  Acoes["sua_acao"] = p => { var eu = p.Eu; ...; return new JsonObject { ... }; };
// (p.Eu = the logged-in Usuario, p.Dados = the JSON body, throw new Erro("texto") to refuse), extra
// fields of the "sincronizar" answer through  AoSincronizar.Add((usuario, resposta) => ...), and any
// plain route (files) with app.MapGet. Every action runs under lock(state). Usuarios, PorId, PorLogin,
// Membro(usuario, departamento) are there to use.
using System.Text.Json.Nodes;

string seed = Path.Combine(AppContext.BaseDirectory, "seed.json");
for (int i = 0; i < args.Length - 1; i++)
    if (args[i] == "--seed") seed = args[i + 1];

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var state = PanelState.Load(seed);
state.MapExtensions(app);

app.MapPost("/api.php", async (HttpContext ctx) =>
{
    string acao = ctx.Request.Query["acao"].ToString();
    JsonObject dados;
    try { dados = (await JsonNode.ParseAsync(ctx.Request.Body)) as JsonObject ?? new JsonObject(); }
    catch { dados = new JsonObject(); }
    string auth = ctx.Request.Headers.Authorization.ToString();
    var pedido = new Pedido(state, dados, auth.StartsWith("Bearer ") ? auth[7..].Trim() : "");
    JsonObject resposta;
    lock (state)
    {
        try
        {
            if (!state.Acoes.TryGetValue(acao, out var fazer)) throw new Erro("Ação desconhecida: " + acao);
            if (acao.StartsWith("admin_") && !pedido.Eu.Admin) throw new Erro("Apenas o administrador.");
            resposta = fazer(pedido);
            resposta["ok"] = true;
        }
        catch (Erro e)
        {
            if (e.Sessao) ctx.Response.StatusCode = 401;
            resposta = new JsonObject { ["ok"] = false, ["erro"] = e.Message };
        }
    }
    return Results.Text(resposta.ToJsonString(Legivel), "application/json; charset=utf-8", null, ctx.Response.StatusCode);
});

app.Run();

partial class Program
{
    static readonly System.Text.Json.JsonSerializerOptions Legivel = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
