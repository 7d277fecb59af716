using System.Text.Json.Serialization;

namespace FentaNor.Core;

/// <summary>Uma chamada do histórico.</summary>
public sealed class CallRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public CallKind Kind { get; set; }
    public DateTime Time { get; set; }
    public int DurationSeconds { get; set; }
    /// <summary>Conta SIP por onde passou a chamada.</summary>
    public string Account { get; set; } = "";
    /// <summary>Alvo de uma transferência, quando houve.</summary>
    public string TransferredTo { get; set; } = "";
    /// <summary>Quem atendeu a chamada, quando informado.</summary>
    public string AtendidaPor { get; set; } = "";
    public string Info { get; set; } = "";
    /// <summary>Tempo de toque, quando conhecido.</summary>
    public int? RingSeconds { get; set; }
}

/// <summary>Uma transferência realizada para outro ramal, vinculada à ligação original.</summary>
public sealed class TransferRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>Identificador da ligação original (<see cref="CallRecord.Id"/>) que está sendo transferida.</summary>
    public string CallId { get; set; } = "";
    /// <summary>Conta SIP que realizou a transferência.</summary>
    public string Account { get; set; } = "";
    /// <summary>Número do contato da ligação original que foi transferida.</summary>
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Ramal de destino da transferência.</summary>
    public string Target { get; set; } = "";
    public TransferKind Kind { get; set; }
    /// <summary>Resultado da transferência: aceita (true) ou falhou (false).</summary>
    public bool Success { get; set; }
    /// <summary>Data/hora da transferência.</summary>
    public DateTime Time { get; set; } = DateTime.Now;
    public string Info { get; set; } = "";
}

/// <summary>Contato da agenda.</summary>
public sealed class Contact
{
    public string Name { get; set; } = "";
    public string Number { get; set; } = "";
    public string Note { get; set; } = "";
    public string Company { get; set; } = "";

    /// <summary>Marca contatos vindos do painel (somente leitura); não vai para o JSON.</summary>
    [JsonIgnore]
    public bool Shared { get; set; }
}

/// <summary>Departamento vindo do painel: nome, ramal da fila e telefone do setor.</summary>
public sealed class Department
{
    public string Name { get; set; } = "";
    public string Queue { get; set; } = "";
    public string Phone { get; set; } = "";
}

/// <summary>
/// Agenda: os contatos pessoais ficam em arquivo próprio. Contatos e departamentos do painel entram
/// na lista marcados como somente leitura (<see cref="Contact.Shared"/>).
/// </summary>
public sealed class ContactBook
{
    public event Action? Changed;

    /// <summary>
    /// Each store is read once at construction; later changes go through SetShared or Save.
    /// </summary>
    public List<Contact> Items { get; private set; } = Storage.Load<List<Contact>>("contacts.json");
    public List<Contact> Shared { get; private set; } = LoadShared();
    public List<Department> Departments { get; private set; } = Storage.Load<List<Department>>("panel_departments.json");

    /// <summary>Departamentos com ramal e/ou linha do setor, como contatos somente leitura.</summary>
    public IEnumerable<Contact> DepartmentEntries =>
        Departments.Where(d => d.Queue.Length > 0).Select(d => new Contact { Name = d.Name, Number = d.Queue, Company = "Fila do departamento", Shared = true })
        .Concat(Departments.Where(d => d.Phone.Length > 0).Select(d => new Contact { Name = d.Name, Number = d.Phone, Company = "Telefone do departamento", Shared = true }));

    public IEnumerable<Contact> All => Items.Concat(Shared);

    /// <summary>Carrega os contatos do painel salvos em panel_contacts.json.</summary>
    static List<Contact> LoadShared()
    {
        var list = Storage.Load<List<Contact>>("panel_contacts.json");
        // Shared is not serialized, so panel contacts must be flagged again after every load.
        foreach (var c in list) c.Shared = true;
        return list;
    }

    /// <summary>Contatos e departamentos vindos do painel.</summary>
    public void SetShared(List<Contact> list, List<Department> departments)
    {
        foreach (var c in list) c.Shared = true;
        Shared = list.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // An empty panel list deletes the file rather than saving an empty one.
        if (Shared.Count == 0) Storage.Delete("panel_contacts.json");
        else Storage.Save("panel_contacts.json", Shared);
        Departments = departments.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (Departments.Count == 0) Storage.Delete("panel_departments.json");
        else Storage.Save("panel_departments.json", Departments);
        Changed?.Invoke();
    }

    public void Save()
    {
        Items = Items.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        Storage.Save("contacts.json", Items);
        Changed?.Invoke();
    }

    public string? FindName(string number)
    {
        if (string.IsNullOrWhiteSpace(number)) return null;
        var digits = Digits(number);
        // Personal contacts are searched before panel contacts and departments, so the first match
        // wins.
        foreach (var c in All.Concat(DepartmentEntries))
        {
            // igualdade exata primeiro: números curtos (ramais de até 3 dígitos) mandam só na comparação textual,
            // senão dois ramais distintos ficariam a um prefixo/sufixo um do outro
            if (string.Equals(c.Number.Trim(), number.Trim(), StringComparison.OrdinalIgnoreCase)) return c.Name;
            var d = Digits(c.Number);
            // Suffix matching needs at least 4 digits on both sides, so "+55 11 1234-5678" matches
            // "12345678" but extension "12" never matches "312".
            if (digits.Length >= 4 && d.Length >= 4 && (digits.EndsWith(d) || d.EndsWith(digits))) return c.Name;
        }
        return null;
    }

    static string Digits(string s) => new(s.Where(char.IsDigit).ToArray());

    /// <summary>Importa de CSV neste formato: nome;número;observação</summary>
    public int ImportCsv(string path)
    {
        int imported = 0;
        foreach (var raw in File.ReadAllLines(path, System.Text.Encoding.UTF8))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // A line containing any ';' splits on ';', otherwise on ','; a separator inside quotes
            // stays in its field.
            var sep = line.Contains(';') ? ';' : ',';
            var parts = System.Text.RegularExpressions.Regex.Split(line, sep + "(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)")
                .Select(p => p.Trim().Trim('"').Replace("\"\"", "\"")).ToArray();
            if (parts.Length < 2) continue;
            var (name, number) = (parts[0], parts[1]);
            // A header is skipped only before the first imported contact; a later row named "nome"
            // is skipped too while nothing was imported.
            if (imported == 0 && (name.Equals("nome", StringComparison.OrdinalIgnoreCase) || name.Equals("name", StringComparison.OrdinalIgnoreCase)))
                continue;
            // Duplicates are judged by exact number text against existing and newly imported
            // contacts, so formatting variants are both kept.
            if (string.IsNullOrWhiteSpace(number) || Items.Any(c => c.Number == number)) continue;
            Items.Add(new Contact { Name = name, Number = number, Note = parts.Length > 2 ? parts[2] : "" });
            imported++;
        }
        // Saves and raises Changed even when nothing was imported.
        Save();
        return imported;
    }

    public void ExportCsv(string path)
    {
        var sb = new System.Text.StringBuilder("Nome;Número;Observação\r\n");
        foreach (var c in Items)
            sb.Append(string.Join(";", new[] { c.Name, c.Number, c.Note }.Select(f => "\"" + f.Replace("\"", "\"\"") + "\"")) + "\r\n");
        // The UTF-8 BOM helps spreadsheet apps read accents; fields are quoted, so a ';' inside a
        // name or note stays in its column.
        File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true));
    }
}

public sealed class CallHistory
{
    private const int Max = 1000;

    public event Action? Changed;

    public List<CallRecord> Items { get; } = Storage.Load<List<CallRecord>>("history.json");

    public void Add(CallRecord r)
    {
        Items.Insert(0, r);
        // Newest first; past 1000 entries the oldest at the tail are dropped, e.g. 1001 records
        // keep indices 0 to 999.
        if (Items.Count > Max) Items.RemoveRange(Max, Items.Count - Max);
        Save();
    }

    public void Save()
    {
        Storage.Save("history.json", Items);
        Changed?.Invoke();
    }
}
