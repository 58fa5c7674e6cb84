/*
 * Turns recent invoices from the Metro e-invoice service into delivery drafts in a waiting folder.
 * IngestAsync signs in (reusing a cached token when it can), resolves the CDM account ID, reads
 * the Registration EIK and lists invoices from the last 20 days. For each invoice not yet
 * processed, it fetches the articles, checks the buyer EIK in the PDF and builds mapping meta
 * against the Manager goods catalog, creating goods where it can. It then writes a stub XML, lets
 * the ERP adapter fill it, and stamps row notes. Transaction IDs that are done or never importable
 * are saved through MetroProcessedStore so later runs skip them.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DraftManager.Models;
using DraftManager.Services.Erp;

namespace DraftManager.Services.Metro;

public sealed class MetroInboxService
{
    /// <summary>
    /// One client instance serves every login, listing, article and PDF call this service makes.
    /// </summary>
    private readonly MetroEInvoiceClient _client = new();

    /// <summary>
    /// Import runs only when it is switched on and both the email and the password are non-blank;
    /// otherwise IngestAsync returns (0, null) and does nothing.
    /// </summary>
    public bool IsConfigured(AppSettings settings) =>
        settings.MetroImportEnabled
        && !string.IsNullOrWhiteSpace(settings.MetroEmail)
        && !string.IsNullOrWhiteSpace(settings.MetroPassword);

    /// <summary>
    /// Returns how many drafts were written, plus the last error message. An invoice whose draft
    /// fails stays out of the processed set, so the next run retries it. The error is returned only
    /// when no draft was created: for example, 2 drafts plus one failed invoice gives (2, null).
    /// </summary>
    public async Task<(int Created, string? LastError)> IngestAsync(
        AppSettings settings,
        string waitingFolder,
        ManagerApiClient managerApi,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured(settings))
            return (0, null);

        if (string.IsNullOrWhiteSpace(settings.ManagerApiToken))
            return (0, "МЕТРО импорт: липсва API ключ към Мениджъра.");

        // The folder is created before any remote call, so drafts can be written later without
        // another existence check.
        Directory.CreateDirectory(waitingFolder);

        var (accessOk, accessErr, accessToken) = await EnsureAccessTokenAsync(settings, cancellationToken).ConfigureAwait(false);
        if (!accessOk || string.IsNullOrWhiteSpace(accessToken))
            return (0, accessErr ?? "МЕТРО: неуспешен вход.");

        // The CDM account ID is fetched only while the setting is blank. It is then kept in memory
        // even if saving fails, so this process does not fetch it again.
        if (string.IsNullOrWhiteSpace(settings.MetroCdmAccountId))
        {
            var (idOk, idErr, cdmId) = await _client.FetchCdmAccountIdAsync(accessToken, cancellationToken).ConfigureAwait(false);
            if (!idOk)
                return (0, idErr);

            settings.MetroCdmAccountId = cdmId;
            try
            {
                settings.Save();
            }
            catch
            {
            }
        }

        var (regOk, regCompany, registrationEikRaw, regError) = await managerApi.FetchRegistrationAsync(settings, cancellationToken).ConfigureAwait(false);
        if (!regOk)
            return (0, "МЕТРО: не може да се прочете Registration — " + (regError ?? "грешка"));

        // The whole run stops unless the Registration EIK has 9 to 13 characters after DigitsOnly;
        // 8 or 14 aborts, because every invoice is later compared to this EIK.
        var registrationEik = MetroEInvoiceClient.DigitsOnly(registrationEikRaw);
        if (registrationEik.Length is < 9 or > 13)
        {
            return (0, "МЕТРО: в Registration липсва валиден ЕИК. Импортът е спрян — фактурите трябва да са към същото ЕИК.");
        }

        // The window is UTC dates: on day 30 of a month it lists days 10 through 30. Older
        // invoices are never seen, even if unprocessed.
        var today = DateTime.UtcNow.Date;
        var from = today.AddDays(-20);
        var (listOk, listErr, invoices) = await _client.ListInvoicesAsync(
            accessToken,
            settings.MetroCdmAccountId,
            from,
            today,
            cancellationToken).ConfigureAwait(false);

        if (!listOk)
            return (0, listErr);

        HashSet<string> processed;
        try
        {
            // A read failure aborts before any draft is written. Continuing with an empty set
            // would let the final Save drop every stored ID.
            processed = MetroProcessedStore.Load();
        }
        catch (Exception ex)
        {
            return (0, "МЕТРО: не може да се прочете списъкът с обработените фактури — " + ex.Message);
        }

        var created = 0;
        string? lastErr = null;

        // A failed catalog fetch leaves an empty list, so every article with a GTIN has no match
        // and goes to a create attempt.
        var (goodsOk, _, goods, goodsGroups) = await managerApi.FetchGoodsCatalogAsync(settings, cancellationToken).ConfigureAwait(false);
        if (!goodsOk)
            goods = Array.Empty<ManagerGoodRow>();

        // New goods go into the first group with a positive ID, or group 0 when there is none.
        var defaultGroupId = goodsGroups.FirstOrDefault(g => g.Id > 0)?.Id ?? 0;

        foreach (var inv in invoices)
        {
            if (inv.Voided || processed.Contains(inv.TransactionId))
                continue;

            // A blank type passes as an invoice. Any other non-INVOICE type is marked processed,
            // so it is never fetched again.
            if (!string.IsNullOrWhiteSpace(inv.InvoiceType)
                && !string.Equals(inv.InvoiceType, "INVOICE", StringComparison.OrdinalIgnoreCase))
            {
                processed.Add(inv.TransactionId);
                continue;
            }

            try
            {
                var (artOk, artErr, articles) = await _client.FetchArticlesAsync(
                    accessToken,
                    settings.MetroCdmAccountId,
                    inv.TransactionId,
                    cancellationToken).ConfigureAwait(false);

                // A failed article fetch is not marked processed, so this invoice is retried on
                // the next run.
                if (!artOk)
                {
                    lastErr = artErr;
                    continue;
                }

                // An invoice with no articles is marked processed without a draft.
                if (articles.Count == 0)
                {
                    processed.Add(inv.TransactionId);
                    continue;
                }

                var (eikOk, eikSkipMessage) = await VerifyInvoiceBuyerEikAsync(
                    accessToken,
                    settings.MetroCdmAccountId,
                    inv,
                    articles,
                    registrationEik,
                    regCompany,
                    cancellationToken).ConfigureAwait(false);

                if (!eikOk)
                {
                    // No message means the PDF was not a tax invoice, which is final, so the ID is
                    // marked done. A message means a fetch failure, a missing EIK or a mismatch;
                    // the ID stays unmarked and is checked again next run.
                    if (string.IsNullOrWhiteSpace(eikSkipMessage))
                        processed.Add(inv.TransactionId);
                    else
                        lastErr = eikSkipMessage;

                    continue;
                }

                var note = BuildNote(inv);
                var meta = await BuildMetaAsync(settings, managerApi, inv, articles, goods, defaultGroupId, note, cancellationToken)
                    .ConfigureAwait(false);

                // The file name is built from the transaction ID, so a rerun targets the same
                // name. An existing file is kept, and another path is reserved instead.
                var safeId = SanitizeFilePart(inv.TransactionId);
                var fileName = "Operation_Delivery_metro_" + safeId + ".xml";
                var dest = Path.Combine(waitingFolder, fileName);
                if (File.Exists(dest))
                    dest = DraftIngestService.ReserveUniquePath(waitingFolder, fileName);

                // The adapter receives a file that already exists: a root with zero IDs and an
                // empty DataTable.
                WriteStubXml(dest);
                try
                {
                    var erp = ErpDraftAdapterFactory.Create(settings);
                    await erp.ApplyIncomingDeliveryHeadersAsync(settings, dest, meta, managerApi, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // No half-made draft is left behind; the next run writes it under the same name.
                    File.Delete(dest);
                    File.Delete(ElectronicDeliveryMapMeta.MetaPathFor(dest));
                    throw;
                }

                // The stub's DataTable is empty, so any Row elements this touches were added after
                // WriteStubXml.
                ApplyRowNotes(dest, note);

                // The ID is marked only after the file and its notes are written; any exception
                // above reaches the catch below and leaves it unmarked.
                processed.Add(inv.TransactionId);
                created++;
            }
            catch (Exception ex)
            {
                lastErr = $"МЕТРО фактура {inv.InvoiceNumber}: {ex.Message}";
            }
        }

        // One save at the end holds every ID marked during this run.
        MetroProcessedStore.Save(processed);
        return (created, created > 0 ? null : lastErr);
    }

    /// <summary>
    /// Three outcomes: (true, null) when the PDF's buyer EIK matches Registration; (false, null)
    /// when the PDF does not look like a tax invoice; (false, message) for a PDF fetch failure, no
    /// EIK found, or a mismatch.
    /// </summary>
    private async Task<(bool Ok, string? SkipMessage)> VerifyInvoiceBuyerEikAsync(
        string accessToken,
        string cdmAccountId,
        MetroEInvoiceClient.InvoiceSummary inv,
        IReadOnlyList<MetroEInvoiceClient.InvoiceArticle> articles,
        string registrationEik,
        string registrationCompany,
        CancellationToken cancellationToken)
    {
        var (pdfOk, pdfError, pdfBytes) = await _client.FetchInvoicePdfAsync(accessToken, cdmAccountId, inv.TransactionId, cancellationToken)
            .ConfigureAwait(false);
        if (!pdfOk)
            return (false, $"МЕТРО фактура {inv.InvoiceNumber}: не може да се провери ЕИК на получателя ({pdfError}).");

        if (!MetroEInvoiceClient.PdfLooksLikeTaxInvoice(pdfBytes))
            return (false, null);

        var gtins = articles.Select(a => a.Gtin).Where(g => !string.IsNullOrWhiteSpace(g));
        var buyerEik = MetroEInvoiceClient.TryExtractBuyerEikFromPdf(pdfBytes, gtins);
        if (string.IsNullOrWhiteSpace(buyerEik))
        {
            return (false, $"МЕТРО фактура {inv.InvoiceNumber}: не е намерен ЕИК на получателя в PDF. Импортът е пропуснат.");
        }

        // Leading zeros are removed on both sides before the ordinal compare, so "0123456789" and
        // "123456789" count as equal.
        var buyerDigits = MetroEInvoiceClient.DigitsOnly(buyerEik).TrimStart('0');
        var registrationDigits = registrationEik.TrimStart('0');
        if (!string.Equals(buyerDigits, registrationDigits, StringComparison.Ordinal))
        {
            var company = string.IsNullOrWhiteSpace(registrationCompany) ? "" : $" ({registrationCompany})";
            return (false,
                $"МЕТРО фактура {inv.InvoiceNumber}: ЕИК на получателя {buyerEik} " +
                $"не съвпада с Registration ЕИК {registrationEik}{company}. Черновата не е създадена.");
        }

        return (true, null);
    }

    /// <summary>
    /// Returns the cached access token if it stays valid for more than 2 more minutes; otherwise it
    /// logs in with email and password. Example: a token due to expire in 90 seconds triggers a new
    /// login. New tokens and expiry are written to settings; a failed save is ignored.
    /// </summary>
    private async Task<(bool Ok, string? Error, string AccessToken)> EnsureAccessTokenAsync(
        AppSettings settings,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(settings.MetroAccessToken) &&
            settings.MetroTokenExpiresUtc > DateTime.UtcNow.AddMinutes(2))
            return (true, null, settings.MetroAccessToken!);

        var (ok, err, access, id, expires) = await _client.LoginAsync(
            settings.MetroEmail,
            settings.MetroPassword,
            cancellationToken).ConfigureAwait(true);

        if (!ok)
            return (false, err, "");

        settings.MetroAccessToken = access;
        settings.MetroIdToken = id;
        settings.MetroTokenExpiresUtc = expires;
        try
        {
            settings.Save();
        }
        catch
        {
        }

        return (true, null, access!);
    }

    /// <summary>
    /// Builds one meta line per article, numbered from 1 in article order. The meta starts as ready
    /// with no mapping needed; a single unmatched line flips both flags, and then the seller
    /// partner is resolved onto it.
    /// </summary>
    private async Task<ElectronicDeliveryMapMeta> BuildMetaAsync(
        AppSettings settings,
        ManagerApiClient managerApi,
        MetroEInvoiceClient.InvoiceSummary inv,
        IReadOnlyList<MetroEInvoiceClient.InvoiceArticle> articles,
        IReadOnlyList<ManagerGoodRow> goods,
        int defaultGroupId,
        string note,
        CancellationToken cancellationToken)
    {
        var meta = new ElectronicDeliveryMapMeta
        {
            PublicId = "metro:" + inv.TransactionId,
            IsElectronicDelivery = true,
            SellerName = "МЕТРО БЪЛГАРИЯ ЕООД",
            SellerBulstat = "121644736",
            SellerDocumentNumber = 0,
            RequiresMapping = false,
            ReadyForActive = true,
        };

        var rowNo = 0;
        foreach (var a in articles)
        {
            rowNo++;
            // Code and Catalog1 stay empty when ItemNumber is 0 or less, and a blank lot becomes
            // "NA".
            var line = new ElectronicDeliveryMapLine
            {
                RowNumber = rowNo,
                SellerGoodId = a.ItemNumber,
                Code = a.ItemNumber > 0 ? a.ItemNumber.ToString(CultureInfo.InvariantCulture) : "",
                Barcode1 = a.Gtin,
                Catalog1 = a.ItemNumber > 0 ? a.ItemNumber.ToString(CultureInfo.InvariantCulture) : "",
                Name = a.Description,
                SellerMeasure = a.Measure,
                Quantity = a.Quantity,
                PriceIn = a.UnitNetPrice,
                PriceOut = 0,
                VatValue = a.VatRate,
                VatFlag = 1,
                LotName = string.IsNullOrWhiteSpace(a.LotNumber) ? "NA" : a.LotNumber,
            };

            // A missing or ambiguous barcode match leads to a create attempt only when the article
            // has a GTIN; without one the line falls to the service good.
            var match = FindGoodByBarcode(goods, a.Gtin);
            if (match == null && !string.IsNullOrWhiteSpace(a.Gtin))
            {
                var (createdOk, created) = await TryCreateGoodAsync(
                        settings,
                        managerApi,
                        a,
                        defaultGroupId,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (createdOk && created != null)
                {
                    match = created;
                    // The created good is appended to the local list, so a later article with the
                    // same GTIN on this invoice matches it instead of creating another.
                    goods = goods.Concat(new[] { created }).ToList();
                }
            }

            if (match != null)
            {
                line.SelectedBuyerGoodId = match.Id;
                line.SelectedBuyerName = match.Name;
                line.SelectedBuyerCode = match.Code;
                line.SelectedBuyerBarcode1 = match.Barcode1;
                line.SelectedBuyerBarcode2 = match.Barcode2;
                // A blank measure on the good falls back to the invoice measure, and a ratio of 0
                // or less becomes 1.
                line.SelectedBuyerMeasure = string.IsNullOrWhiteSpace(match.Measure) ? a.Measure : match.Measure;
                line.SelectedBuyerItemRatio = match.Ratio > 0 ? match.Ratio : 1;
                line.Mapped = true;
                line.ConfirmedLocally = true;
                line.UsedServiceGood = false;
                // The sale price stays 0 unless the matched good has a positive PriceOut1.
                if (match.PriceOut1 > 0)
                    line.PriceOut = match.PriceOut1;
            }
            else
            {
                // Unmatched lines point at the service good and remain unconfirmed, so the draft
                // needs manual mapping.
                line.SelectedBuyerGoodId = ElectronicDeliveryMapMeta.ServiceGoodId;
                line.SelectedBuyerName = ElectronicDeliveryMapMeta.ServiceGoodName;
                line.SelectedBuyerMeasure = a.Measure;
                line.UsedServiceGood = true;
                line.Mapped = false;
                line.ConfirmedLocally = false;
                meta.RequiresMapping = true;
                meta.ReadyForActive = false;
            }

            meta.Lines.Add(line);
        }

        meta.RecalcFlags();

        var partner = await MicroinvestDraftAdapter.ResolvePartnerDetailedAsync(
            settings,
            managerApi,
            meta.SellerBulstat,
            cancellationToken,
            sellerName: meta.SellerName,
            sellerTenantKey: meta.SellerTenantKey).ConfigureAwait(false);
        MicroinvestDraftAdapter.ApplyPartnerResolve(meta, partner);
        MicroinvestDraftAdapter.ApplyLocalObjectOperator(settings, meta);

        return meta;
    }

    /// <summary>
    /// Returns a good only when exactly one good has the GTIN in any of its three barcodes; none or
    /// two or more give null, so an ambiguous barcode is never guessed.
    /// </summary>
    private static ManagerGoodRow? FindGoodByBarcode(IReadOnlyList<ManagerGoodRow> goods, string gtin)
    {
        if (string.IsNullOrWhiteSpace(gtin))
            return null;

        var matches = goods.Where(g =>
                MetroEInvoiceClient.BarcodesMatch(g.Barcode1, gtin)
                || MetroEInvoiceClient.BarcodesMatch(g.Barcode2, gtin)
                || MetroEInvoiceClient.BarcodesMatch(g.Barcode3, gtin))
            .ToList();

        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// A blank description becomes a prefix plus the GTIN. The item number is sent only when
    /// positive, and any failure or null row gives (false, null).
    /// </summary>
    private static async Task<(bool Ok, ManagerGoodRow? Row)> TryCreateGoodAsync(
        AppSettings settings,
        ManagerApiClient managerApi,
        MetroEInvoiceClient.InvoiceArticle a,
        int defaultGroupId,
        CancellationToken cancellationToken)
    {
        var name = string.IsNullOrWhiteSpace(a.Description)
            ? "МЕТРО " + a.Gtin
            : a.Description;

        var (ok, _, row) = await managerApi.CreateGoodAsync(
                settings,
                a.Gtin,
                name,
                a.Measure,
                defaultGroupId,
                a.ItemNumber > 0 ? a.ItemNumber.ToString(CultureInfo.InvariantCulture) : null,
                settings.SelectedUserId,
                settings.SelectedObjectId,
                cancellationToken)
            .ConfigureAwait(false);

        if (!ok || row == null)
            return (false, null);

        return (true, row);
    }

    /// <summary>
    /// Uses the invoice number, or the transaction ID if the number is blank, then " | " and the
    /// invoice date converted to local time, written as dd.MM.yyyy.
    /// </summary>
    private static string BuildNote(MetroEInvoiceClient.InvoiceSummary inv)
    {
        var bg = CultureInfo.GetCultureInfo("bg-BG");
        var local = inv.InvoiceDateUtc.ToLocalTime();
        var d = local.ToString("dd.MM.yyyy", bg);
        return (string.IsNullOrWhiteSpace(inv.InvoiceNumber) ? inv.TransactionId : inv.InvoiceNumber) + " | " + d;
    }

    /// <summary>
    /// FormID is the current Unix time in seconds, and the partner, object and operator IDs are all
    /// 0. The file is written as indented UTF-8 without a byte-order mark.
    /// </summary>
    private static void WriteStubXml(string path)
    {
        var xsi = XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance");
        var xsd = XNamespace.Get("http://www.w3.org/2001/XMLSchema");
        var unixTimeSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("Operation",
                new XAttribute(XNamespace.Xmlns + "xsi", xsi.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "xsd", xsd.NamespaceName),
                new XElement("FormID", unixTimeSeconds),
                new XElement("PartnerID", 0),
                new XElement("ObjectID", 0),
                new XElement("OperatorID", 0),
                new XElement("DataTable")));
        var settings = new XmlWriterSettings
        {
            Indent = true,
            Encoding = new UTF8Encoding(false),
        };
        // File.Create overwrites an existing file at this path.
        using var fs = File.Create(path);
        using var writer = XmlWriter.Create(fs, settings);
        doc.Save(writer);
    }

    /// <summary>
    /// Any load or save failure is swallowed, so notes are missing but the draft and its processed
    /// mark stay.
    /// </summary>
    private static void ApplyRowNotes(string xmlPath, string note)
    {
        try
        {
            var doc = XDocument.Load(xmlPath);
            var dataTable = doc.Root?.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, "DataTable", StringComparison.OrdinalIgnoreCase));
            if (dataTable == null)
                return;

            foreach (var row in dataTable.Elements().Where(e => string.Equals(e.Name.LocalName, "Row", StringComparison.OrdinalIgnoreCase)))
            {
                var noteEl = row.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, "Note", StringComparison.OrdinalIgnoreCase));
                // A missing Note is added, and a blank one or one starting with "EDI unmapped" is
                // replaced. Other text is kept, with the note put in front unless it already
                // contains the note, so repeated calls do not stack it.
                if (noteEl == null)
                    row.Add(new XElement("Note", note));
                else if (string.IsNullOrWhiteSpace(noteEl.Value) || noteEl.Value.StartsWith("EDI unmapped", StringComparison.OrdinalIgnoreCase))
                    noteEl.Value = note;
                else if (!noteEl.Value.Contains(note, StringComparison.Ordinal))
                    noteEl.Value = note + " | " + noteEl.Value;
            }

            doc.Save(xmlPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Every character other than a letter, digit, '-' or '_' becomes '_', and the result is cut to
    /// 80 characters: "A/B 12.x" gives "A_B_12_x".
    /// </summary>
    private static string SanitizeFilePart(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                sb.Append(c);
            else
                sb.Append('_');
        }

        var result = sb.ToString();
        return result.Length > 80 ? result[..80] : result;
    }
}
