using System.Text.Json;
using System.Text.Json.Serialization;

namespace FentaNor.Online;

/// <summary>Snapshot do ramal para o painel web.</summary>
public sealed record PanelSnapshot(
    string RamalId,
    string RamalName,
    string Server,
    string Registration,
    int CallsInProgress,
    bool DoNotDisturb,
    bool AutoAnswer,
    string DndReason = "manual",
    bool Ringing = false);

/// <summary>Oferta de migração do servidor.</summary>
public sealed record MigrationOffer(
    string Uid,
    string Versao,
    string Url,
    long Tamanho,
    string Sha256);

/// <summary>Aviso enviado pelo painel ao ramal.</summary>
public sealed record PanelNotice(
    int Id,
    string Titulo,
    string Mensagem,
    string Tipo,
    string ImagemUrl,
    string Assinatura,
    string OrdemSlide);
