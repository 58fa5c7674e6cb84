using System.Xml.Linq;

namespace EOrder;

/// <summary>
/// Adds this program to, or removes it from, the external programs of the Print Center's
/// App.config, with the argument template that PrintCenterLaunch.Parse reads.
/// </summary>
internal static class PrintCenterConfigBinder
{
    /// <summary>
    /// The placeholder order must match what PrintCenterLaunch.Parse reads. The printer name is
    /// quoted because it may contain spaces.
    /// </summary>
    public const string ArgumentTemplate = "{Acct} {OperType} \"{Printer}\" {Copies} {EntryID}";

    public static (bool Ok, string Log) Bind(string exePath)
    {
        string name = AppPaths.ProgramName;
        return Edit(programs =>
        {
            // Old entries of this name are removed first, so repeated binds leave one entry with
            // the newest path. The name match is case-sensitive.
            programs.Elements("add").Where(e => (string?)e.Attribute("name") == name).Remove();
            programs.Add(new XElement("add",
                new XAttribute("name", name),
                new XAttribute("path", exePath),
                new XAttribute("arguments", ArgumentTemplate)));
            return (true, $"{name} е добавен в Диспечера на печата: {exePath} {ArgumentTemplate}");
        });
    }

    public static (bool Ok, string Log) Unbind()
    {
        string name = AppPaths.ProgramName;
        return Edit(programs =>
        {
            // ToList is taken before removing so the elements are not removed while being
            // enumerated.
            var mine = programs.Elements("add").Where(e => (string?)e.Attribute("name") == name).ToList();
            if (mine.Count == 0)
                return (true, $"{name} не е добавен в Диспечера на печата.");

            mine.ForEach(e => e.Remove());
            return (true, $"{name} е премахнат от Диспечера на печата.");
        });
    }

    private static (bool Ok, string Log) Edit(Func<XElement, (bool Ok, string Log)> change)
    {
        string path = SqlConnectionResolver.PrintCenterConfigPath;
        try
        {
            // A missing file is a failure; it is never created here.
            if (!File.Exists(path))
                return (false, "Конфигурацията на Диспечера на печата не е намерена: " + path);

            XDocument doc = XDocument.Load(path);
            XElement root = doc.Root ?? throw new InvalidDataException("празен App.config");
            XElement? programs = root.Element("externalPrograms");
            // If there is no externalPrograms section, an empty one is added.
            if (programs is null)
            {
                programs = new XElement("externalPrograms");
                root.Add(programs);
            }

            var result = change(programs);
            // The file is written even when the change found nothing to remove.
            doc.Save(path);
            return (result.Ok, result.Log + Environment.NewLine + "Файл: " + path);
        }
        catch (Exception ex)
        {
            return (false, "Диспечер на печата: грешка в " + path + " — " + ex.Message);
        }
    }
}
