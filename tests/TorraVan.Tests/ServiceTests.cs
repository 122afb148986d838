/*
 * Runs the service's Listener inside the test process on port 18891 and sends it real requests
 * over TCP, each test against a fresh copy of the sample data. The static constructor starts the
 * listener once for the class. xUnit builds a new instance for each test: its field initializer
 * copies the data, and its constructor points the process-wide PEACHTREE_DATA at that copy, which
 * the stubbed session reads on every company list. Replies are checked element by element through
 * Utility and, for writes, in company.json itself.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace TorraVan.Tests
{
    public class ServiceTests
    {
        private const int Port = 18891;
        private readonly string data = Client.NewData();
        private string Sample => Path.Combine(data, "SampleCompany");
        private string Locked => Path.Combine(data, "Locked");

        static ServiceTests()
        {
            // A background thread does not keep the test process alive once the tests finish.
            new Thread(() => new Listener().startListening(Port)) { IsBackground = true }.Start();
        }

        public ServiceTests()
        {
            Environment.SetEnvironmentVariable("PEACHTREE_DATA", data);
        }

        private static string Send(string request) => Client.Send(Port, request);

        private static string Element(string name, string reply) => Utility.GetElement(name, reply);

        /// <summary>
        /// Builds one LiveInvoice element. Each line's description is "line " plus the eight
        /// characters after the item's opening brace, so Client.Bread gives "line B1B2C3D4".
        /// </summary>
        private static string Invoice(string refNum, string customer, params (string item, double quantity)[] lines) =>
            "<LiveInvoice><InvoiceRefNum>" + refNum + "</InvoiceRefNum><CustomerRef>" + customer + "</CustomerRef>"
            + string.Concat(lines.Select(l => "<LiveLineItem><ItemRef>" + l.item + "</ItemRef><Description>line " + l.item.Substring(1, 8)
                + "</Description><Quantity>" + l.quantity + "</Quantity></LiveLineItem>"))
            + "</LiveInvoice>";

        private string Import(string company, params string[] invoices) =>
            Send("<Action>ImportLiveSales</Action><Company>" + company + "</Company>" + string.Concat(invoices));

        /// <summary>
        /// Reads the sample company's company.json directly, so tests see what was written to disk
        /// rather than what the service replied.
        /// </summary>
        private JsonElement[] SavedInvoices() =>
            JsonDocument.Parse(File.ReadAllText(Path.Combine(Sample, "company.json"))).RootElement
                .GetProperty("SalesInvoices").EnumerateArray().ToArray();

        private static decimal[] Quantities(JsonElement invoice) =>
            invoice.GetProperty("ApplyToSalesLines").EnumerateArray().Select(l => l.GetProperty("Quantity").GetDecimal()).ToArray();

        [Fact]
        public void GetCompanyInfoList_lists_each_company()
        {
            string reply = Send("<Action>GetCompanyInfoList</Action>");

            Assert.Equal("OK", Element("status", reply));
            Assert.EndsWith("</ApResponse><EOF>", reply);
            // The Path must equal the temporary folder's full path, which the stub's company list
            // builds with GetFullPath.
            Assert.Contains("<Company>\n<CompanyName>Sample Bakery Ltd</CompanyName><Guid>5e1f0c2a-7d43-4b8e-9a61-0c3b2d4e5f60</Guid>"
                + "<Path>" + Sample + "</Path><DatabaseName>samplebakery</DatabaseName>", reply);
            Assert.Contains("<Path>" + Locked + "</Path>", reply);
        }

        [Fact]
        public void Requests_without_data_folder_are_errors()
        {
            // With PEACHTREE_DATA naming a folder that does not exist, the stub's CompanyList
            // throws, and RequestAccess calls it too. Both requests must still get an ERROR reply,
            // and the second must name its action.
            Environment.SetEnvironmentVariable("PEACHTREE_DATA", Path.Combine(data, "missing"));

            string reply = Send("<Action>GetCompanyInfoList</Action>");
            string check = Send("<Action>CheckAppAuthorization</Action><Company>" + Sample + "</Company>");

            Assert.Equal("ERROR", Element("status", reply));
            Assert.Equal("Error occurred while getting companies", Element("message", reply));
            Assert.Equal("ERROR", Element("status", check));
            Assert.Equal("CheckAppAuthorization", Element("action", check));
        }

        [Fact]
        public void CheckAppAuthorization_grants_only_companies_that_allow_the_application()
        {
            string granted = Send("<Action>CheckAppAuthorization</Action><Company>" + Sample + "</Company>");
            Assert.Equal("OK", Element("status", granted));
            Assert.Equal("TorraVan got access to Sage 50.", Element("message", granted));

            // Locked allows only another application id, so RequestAccess returns Pending.
            // NoCompany is not in the company list, so it is Pending before any file is read. Both
            // must be reported as APPLICATION_ACCESS_DENIED.
            foreach (string company in new[] { Locked, Path.Combine(data, "NoCompany") })
            {
                string denied = Send("<Action>CheckAppAuthorization</Action><Company>" + company + "</Company>");
                Assert.Equal("ERROR", Element("status", denied));
                Assert.Equal("APPLICATION_ACCESS_DENIED", Element("statusCode", denied));
            }
        }

        [Fact]
        public void Unknown_action_is_an_error()
        {
            string reply = Send("<Action>Unknown</Action>");

            Assert.Equal("ERROR", Element("status", reply));
            Assert.Equal("Action not found", Element("message", reply));
        }

        [Fact]
        public void A_request_whose_EOF_falls_across_two_reads_is_answered()
        {
            // Padded to 1021 characters, the request puts its <EOF> on bytes 1021 to 1025, across
            // the 1024-byte mark.
            string reply = Send("<Action>Unknown</Action>".PadRight(1021));
            // The eight bytes of <Action> and the 1015 x's fill bytes 0 to 1022, so the two UTF-8
            // bytes of é land on bytes 1023 and 1024, one on each side of the mark. The echoed
            // action must still hold the character whole.
            string action = new string('x', 1015) + "\u00e9";

            Assert.Equal("Action not found", Element("message", reply));
            Assert.Equal(action, Element("action", Send("<Action>" + action + "</Action>")));
        }

        [Fact]
        public void ImportLiveSales_saves_new_invoices_with_their_lines()
        {
            string reply = Import(Sample, Invoice("INV-1", Client.Customer, (Client.Bread, 2), (Client.Cake, 1)),
                Invoice("INV-2", Client.Customer, (Client.Bread, 5), (Client.Cake, 3)));

            Assert.Equal("OK", Element("status", reply));
            JsonElement[] invoices = SavedInvoices();
            Assert.Equal(new[] { "INV-1", "INV-2" }, invoices.Select(i => i.GetProperty("ReferenceNumber").GetString()));
            Assert.All(invoices, i => Assert.Equal(new Guid(Client.Customer), i.GetProperty("CustomerReference").GetProperty("Guid").GetGuid()));
            Assert.All(invoices, i => Assert.Equal(DateTime.Today, i.GetProperty("Date").GetDateTime().Date));
            JsonElement firstLine = invoices[0].GetProperty("ApplyToSalesLines")[0];
            Assert.Equal(new Guid(Client.Bread), firstLine.GetProperty("InventoryItemReference").GetProperty("Guid").GetGuid());
            Assert.Equal("line B1B2C3D4", firstLine.GetProperty("Description").GetString());
            Assert.Equal(new[] { 2m, 1m }, Quantities(invoices[0]));
            Assert.Equal(new[] { 5m, 3m }, Quantities(invoices[1]));
        }

        [Fact]
        public void ImportLiveSales_of_a_saved_invoice_sets_quantities_and_adds_new_items()
        {
            Import(Sample, Invoice("INV-1", Client.Customer, (Client.Bread, 2), (Client.Cake, 1)));

            // The second import of INV-1 changes the invoice rather than adding to it. Cake goes
            // from 1 to 4 (not 5); Bread, absent from the second request, stays at 2; and Pie is
            // appended. That gives 2, 4 and 1.5 on the one invoice.
            string reply = Import(Sample, Invoice("INV-1", Client.Customer, (Client.Cake, 4), (Client.Pie, 1.5)));

            Assert.Equal("OK", Element("status", reply));
            JsonElement invoice = Assert.Single(SavedInvoices());
            Assert.Equal(new[] { 2m, 4m, 1.5m }, Quantities(invoice));
        }

        [Fact]
        public void ImportLiveSales_saves_no_invoice_that_does_not_validate_or_lacks_access()
        {
            // The customer guid has the same braced upper-case form as Client.Customer but is
            // unknown to the company, so validation must fail.
            string unknownCustomer = Import(Sample, Invoice("INV-1", Guid.NewGuid().ToString("B").ToUpper(), (Client.Bread, 1)));
            // Only the second line's item is unknown, and the Bread line beside it must not be
            // saved either.
            string unknownItem = Import(Sample, Invoice("INV-2", Client.Customer, (Client.Bread, 1), (Guid.NewGuid().ToString("B").ToUpper(), 1)));
            string denied = Import(Locked, Invoice("INV-3", Client.Customer, (Client.Bread, 1)));

            Assert.Equal("ERROR", Element("status", unknownCustomer));
            Assert.Equal("ERROR", Element("status", unknownItem));
            // Only the sample company's file is read here, so this covers INV-1 and INV-2; INV-3
            // is judged by its statusCode alone.
            Assert.Empty(SavedInvoices());
            Assert.Equal("APPLICATION_ACCESS_DENIED", Element("statusCode", denied));
            // A customer reference that is no guid at all gives EXPORT_LIVE_ERROR, unlike the
            // unknown guid above, whose statusCode is not checked.
            string badGuid = Import(Sample, Invoice("INV-4", "not-a-guid", (Client.Bread, 1)));
            Assert.Equal("ERROR", Element("status", badGuid));
            Assert.Equal("EXPORT_LIVE_ERROR", Element("statusCode", badGuid));
        }

        [Fact]
        public void VoidLiveInvoice_marks_the_invoice_void()
        {
            Import(Sample, Invoice("INV-1", Client.Customer, (Client.Bread, 2)));

            string reply = Send("<Action>VoidLiveInvoice</Action><Company>" + Sample + "</Company><InvoiceRefNum>INV-1</InvoiceRefNum>");

            Assert.Equal("OK", Element("status", reply));
            JsonElement invoice = Assert.Single(SavedInvoices());
            Assert.True(invoice.GetProperty("IsVoid").GetBoolean());
            Assert.Equal(DateTime.Today, invoice.GetProperty("VoidDate").GetDateTime().Date);
        }

        [Fact]
        public void VoidLiveInvoice_of_unknown_reference_or_without_access_is_an_error()
        {
            string unknown = Send("<Action>VoidLiveInvoice</Action><Company>" + Sample + "</Company><InvoiceRefNum>INV-9</InvoiceRefNum>");
            string denied = Send("<Action>VoidLiveInvoice</Action><Company>" + Locked + "</Company><InvoiceRefNum>INV-9</InvoiceRefNum>");

            Assert.Equal("ERROR", Element("status", unknown));
            Assert.Equal("Could not void live invoice, INV-9 not found.", Element("message", unknown));
            Assert.Equal("ERROR", Element("status", denied));
            // Without access, this action reports the authorization result, Pending, as its
            // statusCode instead of APPLICATION_ACCESS_DENIED.
            Assert.Equal("AuthResult Pending", Element("statusCode", denied));
        }

        [Fact]
        public void GetModifiedItems_lists_active_items_saved_since_the_date()
        {
            string file = Path.Combine(Sample, "company.json");
            // Renaming the cake to text with &, < and > checks that the reply escapes them in
            // Description.
            File.WriteAllText(file, File.ReadAllText(file).Replace("Carrot cake", "Carrot & walnut <cake>"));
            string reply = Send("<Action>GetModifiedItems</Action><Company>" + Sample + "</Company><DateModifiedFrom>2026-02-01 00:00:00.000</DateModifiedFrom>");

            // Exactly one item must be listed for the date. Each field follows a newline, the
            // price appears as 18.00, and custom fields come as Key and Value pairs in order.
            string item = Assert.Single(Utility.GetElementList("Item", Element("Items", reply)));
            Assert.Equal("\n<ItemId>CAKE-01</ItemId>\n<Description>Carrot &amp; walnut &lt;cake&gt;</Description>\n<Category>Cakes</Category>\n<Note></Note>\n"
                + "<PartNumber>CC-1</PartNumber>\n<IsTaxable>True</IsTaxable>\n<SalesTaxType>2</SalesTaxType>\n"
                + "<PriceLevelName>Retail</PriceLevelName>\n<PriceLevel>18.00</PriceLevel>\n<Level>1</Level>\n"
                + "<QuantityAvailable>6</QuantityAvailable>\n<QuantityOnHand>8</QuantityOnHand>\n"
                + "<CustomField><Key>Allergens</Key><Value>Nuts</Value></CustomField>\n<CustomField><Key>Shelf</Key><Value>B2</Value></CustomField>\n"
                + "<Classification>Stock</Classification>\n", item);
        }

        [Fact]
        public void GetModifiedItems_after_every_item_or_without_access_is_empty()
        {
            // A date after every item's save gives an empty list, and so does a company the
            // application may not open: no item and no error, just an empty Items element.
            string after = Send("<Action>GetModifiedItems</Action><Company>" + Sample + "</Company><DateModifiedFrom>2026-05-01 00:00:00.000</DateModifiedFrom>");
            string denied = Send("<Action>GetModifiedItems</Action><Company>" + Locked + "</Company><DateModifiedFrom>2020-01-01 00:00:00.000</DateModifiedFrom>");

            Assert.Equal("<Items>\n</Items>", Element("data", after));
            Assert.Equal("<Items>\n</Items>", Element("data", denied));
        }

        [Fact]
        public void Utility_reads_the_elements_that_requests_rest_on()
        {
            string xml = "<Invoice><Line kind=\"a\">one</Line><Line>two</Line><Quantity>2.5</Quantity><Count>many</Count></Invoice>";

            // The first Line carries an attribute and must still be found, both in the list and by
            // the single read.
            Assert.Equal(new[] { "one", "two" }, Utility.GetElementList("Line", xml));
            Assert.Equal("one", Utility.GetElement("Line", "<Line kind=\"a\">one</Line>"));
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under de-DE the comma is the decimal separator, so reading 2.5 as 2.5 shows the
            // parse does not depend on the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal(2.5, Utility.GetDoubleElement("Quantity", xml));
            CultureInfo.CurrentCulture = culture;
            // Text that is no number gives 0, and an absent element gives an empty string.
            Assert.Equal(0, Utility.GetDoubleElement("Count", xml));
            Assert.Equal("", Utility.GetElement("Missing", xml));
        }
    }
}
