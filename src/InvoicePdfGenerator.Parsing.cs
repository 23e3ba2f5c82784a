/*
 * Reads one invoice XML file and maps it into a single InvoiceData in one pass, working through
 * the header, the core Fa fields, correction data for corrective types, the parties, tax totals,
 * annotations, line items, payment, settlement, transaction conditions, order, footer, extra
 * descriptions and attachments. Every lookup goes through Val or Dec with the root's namespace, so
 * missing elements leave defaults (empty strings, zero, null or empty lists) instead of failing.
 * Party and address details are delegated to ParseSubject and ParseAddress, and payment and
 * transport codes to MapPaymentForm and MapTransportType. Settlement runs after the tax totals
 * because AmountToPay may copy GrossAmount.
 */
using System.Xml.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace KSeFBatch.Services;

public partial class InvoicePdfGenerator
{
    /// <summary>
    /// Reads the whole file as text before parsing. File errors and malformed XML surface as
    /// exceptions from ReadAllTextAsync and XDocument.Parse; beyond that, absent content only
    /// produces defaults.
    /// </summary>
    private async Task<InvoiceData> ParseInvoiceXmlAsync(string xmlPath)
    {
        var xmlContent = await File.ReadAllTextAsync(xmlPath);
        var doc = XDocument.Parse(xmlContent);
        // Every element name below is built as ns + localName, so elements match only when they
        // share the root element's namespace. A document without a namespace falls back to
        // XNamespace.None.
        XNamespace ns = doc.Root?.Name.Namespace ?? XNamespace.None;

        var data = new InvoiceData();
        var root = doc.Root;
        // Without a root, the caller gets the all-default InvoiceData.
        if (root == null) return data;

        // ── Header (Naglowek) ──
        var header = root.Element(ns + "Naglowek");
        data.SystemInfo = Val(header, ns, "SystemInfo") ?? "";

        // ── Invoice (Fa) ──
        var fa = root.Element(ns + "Fa");
        // Fallbacks apply only when the element is missing: "N/A" for the number, "VAT" for the
        // type and "PLN" for the currency. An element that exists but is empty yields an empty
        // string instead.
        data.InvoiceNumber = Val(fa, ns, "P_2") ?? "N/A";
        data.InvoiceType = Val(fa, ns, "RodzajFaktury") ?? "VAT";
        data.Currency = Val(fa, ns, "KodWaluty") ?? "PLN";
        data.IssueDate = Val(fa, ns, "P_1") ?? "";
        data.DeliveryDate = Val(fa, ns, "P_6") ?? "";
        // Walking from root through "Fa" reaches the same element as reading P_1M from fa.
        data.IssuePlace = Val(root, ns, "Fa", "P_1M") ?? "";

        // Service period
        var okresFa = fa?.Element(ns + "OkresFa");
        // OkresFa is optional; without it both period bounds stay empty.
        if (okresFa != null)
        {
            data.ServicePeriodFrom = Val(okresFa, ns, "P_6_Od") ?? "";
            data.ServicePeriodTo = Val(okresFa, ns, "P_6_Do") ?? "";
        }

        // Corrective invoice fields
        if (data.InvoiceType == "KOR" || data.InvoiceType == "KOR_ZAL" || data.InvoiceType == "KOR_ROZ")
        {
            data.IsCorrection = true;
            data.CorrectionReason = Val(fa, ns, "PrzyczynaKorekty") ?? "";
            data.CorrectionType = Val(fa, ns, "TypKorekty") ?? "";
            // Corrected invoices (multiple allowed)
            foreach (var korEl in fa?.Elements(ns + "DaneFaKorygowanej") ?? Enumerable.Empty<XElement>())
            {
                var corrected = new CorrectedInvoiceData
                {
                    Date = Val(korEl, ns, "DataWystFaKorygowanej") ?? "",
                    Number = Val(korEl, ns, "NrFaKorygowanej") ?? "",
                    KsefNumber = Val(korEl, ns, "NrKSeFFaKorygowanej") ?? "",
                    IssuedOutsideKSeF = korEl.Element(ns + "NrKSeFN") != null
                };
                data.CorrectedInvoices.Add(corrected);
            }
            data.CorrectionPeriod = Val(fa, ns, "OkresFaKorygowanej") ?? "";
            data.CorrectedInvoiceNumber = Val(fa, ns, "NrFaKorygowany") ?? "";

            // Corrected party data (Podmiot1K)
            var podmiot1K = fa?.Element(ns + "Podmiot1K");
            if (podmiot1K != null)
            {
                var corrSeller = new CorrectedPartyData();
                corrSeller.VatPrefix = Val(podmiot1K, ns, "PrefiksPodatnika") ?? "";
                var daneId1K = podmiot1K.Element(ns + "DaneIdentyfikacyjne");
                if (daneId1K != null)
                {
                    corrSeller.NIP = Val(daneId1K, ns, "NIP") ?? "";
                    corrSeller.Name = Val(daneId1K, ns, "Nazwa") ?? "";
                }
                var adres1K = podmiot1K.Element(ns + "Adres");
                if (adres1K != null)
                {
                    // Reuse ParseAddress but for corrected data
                    corrSeller.Address = ParseAddress(adres1K, ns);
                }
                data.CorrectedSeller = corrSeller;
            }
            // Corrected buyer data (Podmiot2K -- multiple allowed)
            foreach (var p2k in fa?.Elements(ns + "Podmiot2K") ?? Enumerable.Empty<XElement>())
            {
                var corrBuyer = new CorrectedBuyerData();
                var daneId2K = p2k.Element(ns + "DaneIdentyfikacyjne");
                if (daneId2K != null)
                {
                    corrBuyer.NIP = Val(daneId2K, ns, "NIP") ?? "";
                    corrBuyer.Name = Val(daneId2K, ns, "Nazwa") ?? "";
                }
                var adres2K = p2k.Element(ns + "Adres");
                if (adres2K != null)
                {
                    corrBuyer.Address = ParseAddress(adres2K, ns);
                }
                corrBuyer.IDNabywcy = Val(p2k, ns, "IDNabywcy") ?? "";
                data.CorrectedBuyers.Add(corrBuyer);
            }
            // Value before correction
            data.PreCorrectionAmount = Dec(fa, ns, "P_15ZK");
            data.PreCorrectionExchangeRate = Dec(fa, ns, "KursWalutyZK");
        }

        // ── Sellers / Buyers ──
        var podmiot1 = root.Element(ns + "Podmiot1");
        if (podmiot1 != null)
        {
            // ParseSubject builds the base party, and the extra fields are then set on the
            // returned object. These assignments must come after it, because assigning Seller
            // replaces the whole object. The buyer gets NrEORI and IDNabywcy but not the prefix or
            // status fields.
            data.Seller = ParseSubject(podmiot1, ns);
            data.Seller.PrefiksPodatnika = Val(podmiot1, ns, "PrefiksPodatnika") ?? "";
            data.Seller.NrEORI = Val(podmiot1, ns, "NrEORI") ?? "";
            data.Seller.StatusInfoPodatnika = Val(podmiot1, ns, "StatusInfoPodatnika") ?? "";
        }
        var podmiot2 = root.Element(ns + "Podmiot2");
        // Without Podmiot2, Buyer remains the default SubjectData, whose Address is null.
        if (podmiot2 != null)
        {
            data.Buyer = ParseSubject(podmiot2, ns);
            data.Buyer.NrEORI = Val(podmiot2, ns, "NrEORI") ?? "";
            data.Buyer.IDNabywcy = Val(podmiot2, ns, "IDNabywcy") ?? "";
        }
        // Podmiot3 (third parties -- multiple allowed)
        foreach (var p3 in root.Elements(ns + "Podmiot3"))
        {
            var tp = new ThirdPartyData();
            tp.IDNabywcy = Val(p3, ns, "IDNabywcy") ?? "";
            tp.NrEORI = Val(p3, ns, "NrEORI") ?? "";
            var daneId3 = p3.Element(ns + "DaneIdentyfikacyjne");
            if (daneId3 != null)
            {
                tp.NIP = Val(daneId3, ns, "NIP") ?? "";
                tp.KodUE = Val(daneId3, ns, "KodUE") ?? "";
                tp.NrVatUE = Val(daneId3, ns, "NrVatUE") ?? "";
                tp.NrID = Val(daneId3, ns, "NrID") ?? "";
                tp.IdKodKraju = Val(daneId3, ns, "KodKraju") ?? "";
                tp.IDWew = Val(daneId3, ns, "IDWew") ?? "";
                tp.BrakID = daneId3.Element(ns + "BrakID") != null;
                tp.Name = Val(daneId3, ns, "Nazwa") ?? "";
            }
            var adres3 = p3.Element(ns + "Adres");
            if (adres3 != null)
            {
                tp.Address = ParseAddress(adres3, ns);
            }
            var adresKoresp3 = p3.Element(ns + "AdresKoresp");
            if (adresKoresp3 != null)
            {
                tp.CorrespondenceAddress = ParseAddress(adresKoresp3, ns);
            }
            var kontakt3 = p3.Element(ns + "DaneKontaktowe");
            if (kontakt3 != null)
            {
                tp.Email = Val(kontakt3, ns, "Email") ?? "";
                tp.Phone = Val(kontakt3, ns, "Telefon") ?? "";
            }
            // Rola takes precedence. Only when it is missing or empty and RolaInna is exactly "1"
            // does the role become "Inny", with OpisRoli as the description; otherwise Role stays
            // empty.
            tp.Role = Val(p3, ns, "Rola") ?? "";
            if (string.IsNullOrEmpty(tp.Role))
            {
                var rolaInna = Val(p3, ns, "RolaInna");
                if (rolaInna == "1")
                {
                    tp.Role = "Inny";
                    tp.RoleDescription = Val(p3, ns, "OpisRoli") ?? "";
                }
            }
            // Share is nullable and stays null when Udzial is missing or not a number.
            tp.Share = Dec(p3, ns, "Udzial");
            tp.ClientNumber = Val(p3, ns, "NrKlienta") ?? "";
            data.ThirdParties.Add(tp);
        }
        // PodmiotUpowazniony
        var podmiotUpow = root.Element(ns + "PodmiotUpowazniony");
        // Authorized entity, only when present; otherwise AuthorizedEntity stays null. Its contact
        // elements are named EmailPU and TelefonPU rather than the Email and Telefon used for
        // third parties.
        if (podmiotUpow != null)
        {
            var upow = new AuthorizedEntityData();
            upow.NrEORI = Val(podmiotUpow, ns, "NrEORI") ?? "";
            var daneIdUpow = podmiotUpow.Element(ns + "DaneIdentyfikacyjne");
            if (daneIdUpow != null)
            {
                upow.NIP = Val(daneIdUpow, ns, "NIP") ?? "";
                upow.Name = Val(daneIdUpow, ns, "Nazwa") ?? "";
            }
            var adresUpow = podmiotUpow.Element(ns + "Adres");
            if (adresUpow != null)
            {
                upow.Address = ParseAddress(adresUpow, ns);
            }
            var kontaktUpow = podmiotUpow.Element(ns + "DaneKontaktowe");
            if (kontaktUpow != null)
            {
                upow.Email = Val(kontaktUpow, ns, "EmailPU") ?? "";
                upow.Phone = Val(kontaktUpow, ns, "TelefonPU") ?? "";
            }
            upow.Role = Val(podmiotUpow, ns, "RolaPU") ?? "";
            data.AuthorizedEntity = upow;
        }

        // ── Tax amounts ──
        data.NetAmount23 = Dec(fa, ns, "P_13_1") ?? 0m;
        data.VatAmount23 = Dec(fa, ns, "P_14_1") ?? 0m;
        data.VatAmount23W = Dec(fa, ns, "P_14_1W");
        data.NetAmount8 = Dec(fa, ns, "P_13_2") ?? 0m;
        data.VatAmount8 = Dec(fa, ns, "P_14_2") ?? 0m;
        data.VatAmount8W = Dec(fa, ns, "P_14_2W");
        data.NetAmount5 = Dec(fa, ns, "P_13_3") ?? 0m;
        data.VatAmount5 = Dec(fa, ns, "P_14_3") ?? 0m;
        data.VatAmount5W = Dec(fa, ns, "P_14_3W");
        data.NetAmountTaxi = Dec(fa, ns, "P_13_4") ?? 0m;
        data.VatAmountTaxi = Dec(fa, ns, "P_14_4") ?? 0m;
        data.VatAmountTaxiW = Dec(fa, ns, "P_14_4W");
        data.NetAmountSpecial = Dec(fa, ns, "P_13_5") ?? 0m;
        data.VatAmountSpecial = Dec(fa, ns, "P_14_5");
        // 0%, exempt, outside territory, etc.
        data.NetAmount0_1 = Dec(fa, ns, "P_13_6_1") ?? 0m;
        data.NetAmount0_2 = Dec(fa, ns, "P_13_6_2") ?? 0m;
        data.NetAmount0_3 = Dec(fa, ns, "P_13_6_3") ?? 0m;
        data.NetAmountZw = Dec(fa, ns, "P_13_7") ?? 0m;
        data.NetAmountOutside = Dec(fa, ns, "P_13_8") ?? 0m;
        data.NetAmountEUServices = Dec(fa, ns, "P_13_9") ?? 0m;
        data.NetAmountReverse = Dec(fa, ns, "P_13_10") ?? 0m;
        data.NetAmountMargin = Dec(fa, ns, "P_13_11") ?? 0m;
        // GrossAmount must be set before the settlement section, which copies it into AmountToPay
        // when Rozliczenie is missing.
        data.GrossAmount = Dec(fa, ns, "P_15") ?? 0m;
        data.ExchangeRateZ = Dec(fa, ns, "KursWalutyZ");

        // ── Annotations ──
        var adnotacje = fa?.Element(ns + "Adnotacje");
        // The plain P_ annotation fields are stored as their raw text. Only the nested groups
        // below are turned into flags and labels.
        if (adnotacje != null)
        {
            data.Adnotacje.P_16 = Val(adnotacje, ns, "P_16") ?? "";
            data.Adnotacje.P_17 = Val(adnotacje, ns, "P_17") ?? "";
            data.Adnotacje.P_18 = Val(adnotacje, ns, "P_18") ?? "";
            data.Adnotacje.P_18A = Val(adnotacje, ns, "P_18A") ?? "";
            data.Adnotacje.P_23 = Val(adnotacje, ns, "P_23") ?? "";
            var zwol = adnotacje.Element(ns + "Zwolnienie");
            // The exemption counts only when P_19 is exactly "1". Its basis is the first non-empty
            // value in the order P_19A (ustawa), P_19B (dyrektywa), P_19C (inna). If none is
            // filled, HasExemption is still true but the basis fields stay empty.
            if (zwol != null && Val(zwol, ns, "P_19") == "1")
            {
                data.Adnotacje.HasExemption = true;
                var basisStaw = Val(zwol, ns, "P_19A");
                var basisDyr = Val(zwol, ns, "P_19B");
                var basisOther = Val(zwol, ns, "P_19C");
                if (!string.IsNullOrEmpty(basisStaw)) { data.Adnotacje.ExemptionBasis = basisStaw; data.Adnotacje.ExemptionBasisType = "ustawa"; }
                else if (!string.IsNullOrEmpty(basisDyr)) { data.Adnotacje.ExemptionBasis = basisDyr; data.Adnotacje.ExemptionBasisType = "dyrektywa"; }
                else if (!string.IsNullOrEmpty(basisOther)) { data.Adnotacje.ExemptionBasis = basisOther; data.Adnotacje.ExemptionBasisType = "inna"; }
            }
            var nst = adnotacje.Element(ns + "NoweSrodkiTransportu");
            // P_42_5 is read only when P_22 is "1"; otherwise HasNewTransport stays false and
            // P_42_5 stays empty.
            if (nst != null && Val(nst, ns, "P_22") == "1")
            {
                data.Adnotacje.HasNewTransport = true;
                data.Adnotacje.P_42_5 = Val(nst, ns, "P_42_5") ?? "";
            }
            var pmarzy = adnotacje.Element(ns + "PMarzy");
            // The first sub-flag equal to "1" chooses the label, checked in the order travel
            // agencies, used goods, works of art, collectibles. If P_PMarzy is "1" but no sub-flag
            // is set, HasMargin is true and MarginType keeps its default.
            if (pmarzy != null && Val(pmarzy, ns, "P_PMarzy") == "1")
            {
                data.Adnotacje.HasMargin = true;
                if (Val(pmarzy, ns, "P_PMarzy_2") == "1") data.Adnotacje.MarginType = "Procedura marży dla biur podróży";
                else if (Val(pmarzy, ns, "P_PMarzy_3_1") == "1") data.Adnotacje.MarginType = "Procedura marży - towary używane";
                else if (Val(pmarzy, ns, "P_PMarzy_3_2") == "1") data.Adnotacje.MarginType = "Procedura marży - dzieła sztuki";
                else if (Val(pmarzy, ns, "P_PMarzy_3_3") == "1") data.Adnotacje.MarginType = "Procedura marży - przedmioty kolekcjonerskie i antyki";
            }
        }

        // ── WZ numbers ──
        foreach (var wz in fa?.Elements(ns + "WZ") ?? Enumerable.Empty<XElement>())
        {
            data.WZDocuments.Add(wz.Value);
        }
        // FP flag
        data.FP = Val(fa, ns, "FP") == "1";
        // TP flag
        data.TP = Val(fa, ns, "TP") == "1";
        // ZwrotAkcyzy flag
        data.ZwrotAkcyzy = Val(fa, ns, "ZwrotAkcyzy") == "1";

        // ── Prepayments (ZaliczkaCzesciowa) ──
        foreach (var zalCz in fa?.Elements(ns + "ZaliczkaCzesciowa") ?? Enumerable.Empty<XElement>())
        {
            data.PrepaymentInstallments.Add(new PrepaymentInstallment
            {
                Date = Val(zalCz, ns, "P_6Z") ?? "",
                Amount = Dec(zalCz, ns, "P_15Z") ?? 0m,
                ExchangeRate = Dec(zalCz, ns, "KursWalutyZW")
            });
        }
        // ── Advance invoice references (FakturaZaliczkowa) ──
        foreach (var fzEl in fa?.Elements(ns + "FakturaZaliczkowa") ?? Enumerable.Empty<XElement>())
        {
            data.AdvanceInvoiceRefs.Add(new AdvanceInvoiceRef
            {
                KsefNumber = Val(fzEl, ns, "NrKSeFFaZaliczkowej") ?? "",
                Number = Val(fzEl, ns, "NrFaZaliczkowej") ?? "",
                IssuedOutsideKSeF = fzEl.Element(ns + "NrKSeFZN") != null
            });
        }

        // ── Line items ──
        foreach (var wiersz in fa?.Elements(ns + "FaWiersz") ?? Enumerable.Empty<XElement>())
        {
            var item = new InvoiceLineItem
            {
                Description = Val(wiersz, ns, "P_7") ?? "",
                Quantity = Dec(wiersz, ns, "P_8B"),
                Unit = Val(wiersz, ns, "P_8A") ?? "",
                VatAmount = Dec(wiersz, ns, "P_11Vat") ?? 0m,
                VatRate = Val(wiersz, ns, "P_12") ?? "",
                StanPrzed = Val(wiersz, ns, "StanPrzed") ?? "",
                UU_ID = Val(wiersz, ns, "UU_ID") ?? "",
                P_6A = Val(wiersz, ns, "P_6A") ?? "",
                Indeks = Val(wiersz, ns, "Indeks") ?? "",
                GTIN = Val(wiersz, ns, "GTIN") ?? "",
                PKWiU = Val(wiersz, ns, "PKWiU") ?? "",
                CN = Val(wiersz, ns, "CN") ?? "",
                PKOB = Val(wiersz, ns, "PKOB") ?? "",
                Discount = Dec(wiersz, ns, "P_10"),
                P_12_XII = Val(wiersz, ns, "P_12_XII") ?? "",
                P_12_Zal_15 = Val(wiersz, ns, "P_12_Zal_15") == "1",
                ExciseDuty = Dec(wiersz, ns, "KwotaAkcyzy"),
                GTU = Val(wiersz, ns, "GTU") ?? "",
                Procedura = Val(wiersz, ns, "Procedura") ?? "",
                ExchangeRate = Dec(wiersz, ns, "KursWaluty"),
            };

            // Determine gross vs net pricing
            var p9a = Dec(wiersz, ns, "P_9A");
            var p9b = Dec(wiersz, ns, "P_9B");
            var p11 = Dec(wiersz, ns, "P_11");
            var p11a = Dec(wiersz, ns, "P_11A");

            // The gross method is chosen only when P_9B is present and P_9A is absent; having
            // both, or neither, selects the net method. Gross example: P_9B 123, P_11A 123,
            // P_11Vat 23 and no P_11 gives gross 123 and net 123 - 23 = 100. Net example: P_9A
            // 100, P_11 100, P_11Vat 23 and no P_11A gives gross 123.
            if (p9b.HasValue && !p9a.HasValue)
            {
                // Gross pricing method
                item.IsGrossPriced = true;
                item.UnitPrice = p9b;
                item.GrossAmount = p11a ?? 0m;
                item.NetAmount = p11 ?? (item.GrossAmount - item.VatAmount);
            }
            else
            {
                // Net pricing method
                item.UnitPrice = p9a;
                item.NetAmount = p11 ?? 0m;
                item.GrossAmount = p11a ?? (item.NetAmount + item.VatAmount);
            }

            data.LineItems.Add(item);
        }

        // Check if invoice uses gross pricing
        data.IsGrossPriced = data.LineItems.Any(i => i.IsGrossPriced);

        // ── Payment ──
        var platnosc = fa?.Element(ns + "Platnosc");
        // Without Platnosc, every payment field keeps its default. AmountToPay is not touched
        // here.
        if (platnosc != null)
        {
            data.PaidAmount = Dec(platnosc, ns, "Zaplacono");
            data.PaymentDate = Val(platnosc, ns, "DataZaplaty") ?? "";

            // Partial payment flag
            var znacznikCzesc = Val(platnosc, ns, "ZnacznikZaplatyCzesciowej");
            // ZaplataCzesciowa entries are read only when the flag is "1" or "2"; with any other
            // value or no flag they are ignored even if present.
            if (znacznikCzesc == "1" || znacznikCzesc == "2")
            {
                foreach (var zapCz in platnosc.Elements(ns + "ZaplataCzesciowa"))
                {
                    var pp = new PartialPayment
                    {
                        Amount = Dec(zapCz, ns, "KwotaZaplatyCzesciowej") ?? 0m,
                        Date = Val(zapCz, ns, "DataZaplatyCzesciowej") ?? ""
                    };
                    var formaCzesc = Val(zapCz, ns, "FormaPlatnosci");
                    // A coded form wins. The free-text description is used only when there is no
                    // code and PlatnoscInna is "1". PaymentForm stays at its default in that case,
                    // unlike the invoice-level payment below, which sets "Inna".
                    if (!string.IsNullOrEmpty(formaCzesc))
                    {
                        pp.PaymentForm = MapPaymentForm(formaCzesc);
                    }
                    else
                    {
                        var platInnaCzesc = Val(zapCz, ns, "PlatnoscInna");
                        if (platInnaCzesc == "1") pp.PaymentDescription = Val(zapCz, ns, "OpisPlatnosci") ?? "";
                    }
                    data.PartialPayments.Add(pp);
                }
            }

            // Payment terms (TPlatnosc) — mapped from KSeF TerminPlatnosci
            foreach (var termEl in platnosc.Elements(ns + "TerminPlatnosci"))
            {
                var pt = new PaymentTermData
                {
                    Date = Val(termEl, ns, "Termin") ?? ""
                };
                var descEl = termEl.Element(ns + "TerminOpis");
                if (descEl != null)
                {
                    pt.DescriptionQuantity = Val(descEl, ns, "Ilosc") ?? "";
                    pt.DescriptionUnit = Val(descEl, ns, "Jednostka") ?? "";
                    pt.DescriptionEvent = Val(descEl, ns, "ZdarzeniePoczatkowe") ?? "";
                }
                data.PaymentTerms.Add(pt);
            }
            // Derive PaymentDueDate from first term
            if (data.PaymentTerms.Count > 0 && !string.IsNullOrEmpty(data.PaymentTerms[0].Date))
            {
                data.PaymentDueDate = data.PaymentTerms[0].Date;
            }

            // Payment form
            var formaPlatnosci = Val(platnosc, ns, "FormaPlatnosci") ?? "";
            // A coded form goes through MapPaymentForm. Otherwise PlatnoscInna "1" sets the
            // literal "Inna" plus the free-text description. With neither, PaymentForm stays
            // empty.
            if (!string.IsNullOrEmpty(formaPlatnosci))
            {
                data.PaymentForm = MapPaymentForm(formaPlatnosci);
            }
            else
            {
                var platInna = Val(platnosc, ns, "PlatnoscInna");
                if (platInna == "1")
                {
                    data.PaymentForm = "Inna";
                    data.PaymentDescription = Val(platnosc, ns, "OpisPlatnosci") ?? "";
                }
            }

            // Bank accounts (multiple)
            foreach (var rachBank in platnosc.Elements(ns + "RachunekBankowy"))
            {
                data.BankAccounts.Add(new BankAccountData
                {
                    AccountNumber = Val(rachBank, ns, "NrRB") ?? "",
                    BankName = Val(rachBank, ns, "NazwaBanku") ?? "",
                    SWIFT = Val(rachBank, ns, "SWIFT") ?? "",
                    Description = Val(rachBank, ns, "OpisRachunku") ?? ""
                });
            }
            // Factor bank accounts
            foreach (var rachFaktor in platnosc.Elements(ns + "RachunekBankowyFaktora"))
            {
                data.FactorBankAccounts.Add(new BankAccountData
                {
                    AccountNumber = Val(rachFaktor, ns, "NrRB") ?? "",
                    BankName = Val(rachFaktor, ns, "NazwaBanku") ?? "",
                    SWIFT = Val(rachFaktor, ns, "SWIFT") ?? "",
                    Description = Val(rachFaktor, ns, "OpisRachunku") ?? ""
                });
            }
            // Skonto (early payment discount)
            var skontoEl = platnosc.Element(ns + "Skonto");
            // Both skonto values are kept as text, so the discount amount is not parsed as a
            // number.
            if (skontoEl != null)
            {
                data.Skonto = new SkontoData
                {
                    Conditions = Val(skontoEl, ns, "WarunkiSkonta") ?? "",
                    Amount = Val(skontoEl, ns, "WysokoscSkonta") ?? ""
                };
            }
            // Payment link
            data.PaymentLink = Val(platnosc, ns, "LinkDoPlatnosci") ?? "";
            // IPKSeF
            data.IPKSeF = Val(platnosc, ns, "IPKSeF") ?? "";
        }

        // ── Settlement (Rozliczenie) ──
        var rozliczenie = fa?.Element(ns + "Rozliczenie");
        // With Rozliczenie, AmountToPay comes from DoZaplaty, or 0 if that element is missing. The
        // sums stay null when absent rather than being computed from the items.
        if (rozliczenie != null)
        {
            foreach (var obc in rozliczenie.Elements(ns + "Obciazenia"))
            {
                data.Charges.Add(new SettlementItem
                {
                    Amount = Dec(obc, ns, "Kwota") ?? 0m,
                    Reason = Val(obc, ns, "Powod") ?? ""
                });
            }
            data.ChargesTotal = Dec(rozliczenie, ns, "SumaObciazen");

            foreach (var odl in rozliczenie.Elements(ns + "Odliczenia"))
            {
                data.Deductions.Add(new SettlementItem
                {
                    Amount = Dec(odl, ns, "Kwota") ?? 0m,
                    Reason = Val(odl, ns, "Powod") ?? ""
                });
            }
            data.DeductionsTotal = Dec(rozliczenie, ns, "SumaOdliczen");
            data.AmountToPay = Dec(rozliczenie, ns, "DoZaplaty") ?? 0m;
            data.AmountToSettle = Dec(rozliczenie, ns, "DoRozliczenia");
        }
        else
        {
            // Example: no Rozliczenie and P_15 "123.00" gives AmountToPay 123.
            data.AmountToPay = data.GrossAmount;
        }

        // ── Transaction conditions ──
        var warunki = fa?.Element(ns + "WarunkiTransakcji");
        // Transaction conditions are optional. Without them, contracts, orders and transports stay
        // empty and IntermediaryEntity stays false.
        if (warunki != null)
        {
            foreach (var umowa in warunki.Elements(ns + "Umowy"))
            {
                data.Contracts.Add(new ContractData
                {
                    Date = Val(umowa, ns, "DataUmowy") ?? "",
                    Number = Val(umowa, ns, "NrUmowy") ?? ""
                });
            }
            foreach (var zamowienie in warunki.Elements(ns + "Zamowienia"))
            {
                data.Orders.Add(new OrderData
                {
                    Date = Val(zamowienie, ns, "DataZamowienia") ?? "",
                    Number = Val(zamowienie, ns, "NrZamowienia") ?? ""
                });
            }
            foreach (var batch in warunki.Elements(ns + "NrPartiiTowaru"))
            {
                data.BatchNumbers.Add(batch.Value);
            }
            data.DeliveryTerms = Val(warunki, ns, "WarunkiDostawy") ?? "";
            data.ContractExchangeRate = Dec(warunki, ns, "KursUmowny");
            data.ContractCurrency = Val(warunki, ns, "WalutaUmowna") ?? "";
            // Transport data
            foreach (var transEl in warunki.Elements(ns + "Transport"))
            {
                var transport = new TransportData();
                var transType = Val(transEl, ns, "RodzajTransportu");
                // A coded type goes through MapTransportType. Otherwise TransportInny "1" uses
                // OpisInnegoTransportu, or "Inny" if that description is missing.
                if (!string.IsNullOrEmpty(transType))
                {
                    transport.TransportType = MapTransportType(transType);
                }
                else
                {
                    var transInny = Val(transEl, ns, "TransportInny");
                    if (transInny == "1") transport.TransportType = Val(transEl, ns, "OpisInnegoTransportu") ?? "Inny";
                }
                // Carrier
                var przewoznikEl = transEl.Element(ns + "Przewoznik");
                if (przewoznikEl != null)
                {
                    var daneIdP = przewoznikEl.Element(ns + "DaneIdentyfikacyjne");
                    // When DaneIdentyfikacyjne is missing, daneIdP is null; Val returns null for a
                    // null parent, so CarrierName becomes empty instead of throwing.
                    transport.CarrierName = Val(daneIdP, ns, "Nazwa") ?? "";
                }
                transport.OrderNumber = Val(transEl, ns, "NrZleceniaTransportu") ?? "";
                // Cargo
                var ladunek = Val(transEl, ns, "OpisLadunku");
                // A non-empty OpisLadunku wins. Otherwise the free-text cargo is used only when
                // LadunekInny is "1".
                if (!string.IsNullOrEmpty(ladunek))
                {
                    transport.CargoType = ladunek;
                }
                else
                {
                    var ladInny = Val(transEl, ns, "LadunekInny");
                    if (ladInny == "1") transport.CargoType = Val(transEl, ns, "OpisInnegoLadunku") ?? "";
                }
                transport.PackagingUnit = Val(transEl, ns, "JednostkaOpakowania") ?? "";
                transport.StartDateTime = Val(transEl, ns, "DataGodzRozpTransportu") ?? "";
                transport.EndDateTime = Val(transEl, ns, "DataGodzZakTransportu") ?? "";
                // Addresses
                var wysylkaZ = transEl.Element(ns + "WysylkaZ");
                // Only Line1 of each parsed address is kept, so the transport addresses are
                // single-line strings.
                if (wysylkaZ != null) transport.FromAddress = ParseAddress(wysylkaZ, ns).Line1;
                var wysylkaDo = transEl.Element(ns + "WysylkaDo");
                if (wysylkaDo != null) transport.ToAddress = ParseAddress(wysylkaDo, ns).Line1;
                data.Transports.Add(transport);
            }
            // Intermediary entity
            var posrednicz = Val(warunki, ns, "PodmiotPosredniczacy");
            // True only for the exact text "1".
            data.IntermediaryEntity = posrednicz == "1";
        }

        // ── Advance order (Zamowienie) ──
        var zamowienieEl = fa?.Element(ns + "Zamowienie");
        // One AdvanceOrderData with its lines in document order. Missing line values stay null,
        // while a missing total becomes 0.
        if (zamowienieEl != null)
        {
            var order = new AdvanceOrderData
            {
                TotalValue = Dec(zamowienieEl, ns, "WartoscZamowienia") ?? 0m
            };
            foreach (var zamLine in zamowienieEl.Elements(ns + "ZamowienieWiersz"))
            {
                order.Lines.Add(new AdvanceOrderLine
                {
                    Description = Val(zamLine, ns, "P_7Z") ?? "",
                    Quantity = Dec(zamLine, ns, "P_8BZ"),
                    Unit = Val(zamLine, ns, "P_8AZ") ?? "",
                    UnitPrice = Dec(zamLine, ns, "P_9AZ"),
                    NetAmount = Dec(zamLine, ns, "P_11NettoZ"),
                    VatAmount = Dec(zamLine, ns, "P_11VatZ"),
                    VatRate = Val(zamLine, ns, "P_12Z") ?? ""
                });
            }
            data.AdvanceOrder = order;
        }

        // ── Footer ──
        var stopka = root.Element(ns + "Stopka");
        // Registry fields stay empty unless Rejestry exists.
        if (stopka != null)
        {
            // Registry
            var rejestry = stopka.Element(ns + "Rejestry");
            if (rejestry != null)
            {
                data.RegistryFullName = Val(rejestry, ns, "PelnaNazwa") ?? "";
                data.RegistryKRS = Val(rejestry, ns, "KRS") ?? "";
                data.RegistryREGON = Val(rejestry, ns, "REGON") ?? "";
                data.RegistryBDO = Val(rejestry, ns, "BDO") ?? "";
            }
            // Multiple footer informacje
            var footerTexts = new List<string>();
            foreach (var info in stopka.Elements(ns + "Informacje"))
            {
                var text = Val(info, ns, "StopkaFaktury") ?? "";
                if (!string.IsNullOrEmpty(text)) footerTexts.Add(text);
            }
            // Non-empty StopkaFaktury texts are joined with newlines; for example, "A" and "B"
            // give "A\nB". Only when none exist does it fall back to Stopka/Informacja.
            data.FooterText = footerTexts.Count > 0 ? string.Join("\n", footerTexts) : (Val(stopka, ns, "Informacja") ?? "");
        }

        // ── Extra info (DodatkowyOpis) ──
        foreach (var dodOpis in fa?.Elements(ns + "DodatkowyOpis") ?? Enumerable.Empty<XElement>())
        {
            data.ExtraInfos.Add(new ExtraInfo
            {
                Key = Val(dodOpis, ns, "Klucz") ?? "",
                Value = Val(dodOpis, ns, "Wartosc") ?? ""
            });
        }

        // ── Attachments (Zalacznik) ──
        var zalacznik = root.Element(ns + "Zalacznik");
        // Each BlokDanych becomes one AttachmentBlock holding its metadata, paragraphs and tables
        // in document order.
        if (zalacznik != null)
        {
            foreach (var blok in zalacznik.Elements(ns + "BlokDanych"))
            {
                var block = new AttachmentBlock
                {
                    Header = Val(blok, ns, "ZNaglowek") ?? ""
                };
                // Meta data
                foreach (var meta in blok.Elements(ns + "MetaDane"))
                {
                    block.MetaData.Add(new KeyValuePair<string, string>(
                        Val(meta, ns, "ZKlucz") ?? "",
                        Val(meta, ns, "ZWartosc") ?? ""));
                }
                // Text paragraphs
                var tekst = blok.Element(ns + "Tekst");
                if (tekst != null)
                {
                    foreach (var akapit in tekst.Elements(ns + "Akapit"))
                    {
                        block.TextParagraphs.Add(akapit.Value);
                    }
                }
                // Tables
                foreach (var tabela in blok.Elements(ns + "Tabela"))
                {
                    var table = new AttachmentTable();
                    foreach (var tMeta in tabela.Elements(ns + "TMetaDane"))
                    {
                        table.MetaData.Add(new KeyValuePair<string, string>(
                            Val(tMeta, ns, "TKlucz") ?? "",
                            Val(tMeta, ns, "TWartosc") ?? ""));
                    }
                    table.Description = Val(tabela, ns, "Opis") ?? "";
                    // Column headers
                    var tNaglowek = tabela.Element(ns + "TNaglowek");
                    if (tNaglowek != null)
                    {
                        foreach (var kol in tNaglowek.Elements(ns + "Kol"))
                        {
                            table.ColumnHeaders.Add(Val(kol, ns, "NKom") ?? "");
                        }
                    }
                    // Rows
                    foreach (var wiersz in tabela.Elements(ns + "Wiersz"))
                    {
                        // A row holds the raw text of each WKom in order. Rows are not padded or
                        // checked against the header count, so their lengths can differ.
                        var row = wiersz.Elements(ns + "WKom").Select(w => w.Value).ToList();
                        table.Rows.Add(row);
                    }
                    // Summary row
                    var suma = tabela.Element(ns + "Suma");
                    if (suma != null)
                    {
                        // SummaryRow is set only when a Suma element exists; otherwise it keeps
                        // the AttachmentTable default.
                        table.SummaryRow = suma.Elements(ns + "SKom").Select(s => s.Value).ToList();
                    }
                    block.Tables.Add(table);
                }
                data.Attachments.Add(block);
            }
        }

        return data;
    }
}
