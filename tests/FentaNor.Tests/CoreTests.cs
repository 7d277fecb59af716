using FentaNor.Core;

namespace FentaNor.Tests;

public class CoreTests
{
    [Fact]
    public void DataFolderComesFromFentanorData()
    {
        Assert.Equal(TestData.Folder, Storage.Folder);
        Storage.Save("probe.json", new List<string> { "a" });
        Assert.True(File.Exists(TestData.File("probe.json")));
    }

    [Fact]
    public void ContactsImportSkipsHeaderAndDuplicatesAndExportRoundTrips()
    {
        var book = new ContactBook();
        book.Items.Clear();
        var csv = TestData.File("in.csv");
        File.WriteAllLines(csv, new[] { "Nome;Número;Observação", "Ana Souza;+55 11 91234-5678;RH", "Bia,201", "", "Repetido;201", "SóNome" });
        Assert.Equal(2, book.ImportCsv(csv));
        Assert.Equal("Ana Souza", book.FindName("11912345678"));
        Assert.Equal("Bia", book.FindName("201"));
        Assert.Null(book.FindName("1201"));   // short extensions match only exactly

        var exported = TestData.File("out.csv");
        book.ExportCsv(exported);
        var again = new ContactBook();
        again.Items.Clear();
        Assert.Equal(2, again.ImportCsv(exported));
        Assert.Equal("RH", again.Items[0].Note);
    }

    [Fact]
    public void HistoryKeepsNewestFirstCappedAtThousandAndSaved()
    {
        var history = new CallHistory();
        history.Items.Clear();
        for (var i = 0; i < 1001; i++) history.Add(new CallRecord { Number = i.ToString(), Kind = CallKind.Outgoing });
        Assert.Equal(1000, history.Items.Count);
        Assert.Equal("1000", history.Items[0].Number);
        Assert.Equal("1", history.Items[^1].Number);
        Assert.Equal("1000", new CallHistory().Items[0].Number);
    }
}
