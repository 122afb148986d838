/*
 * Serves one TCP request per instance: it reads UTF-8 text up to an "<EOF>" marker, dispatches on
 * the request's <Action> element, and runs that action against a Sage 50 company through the
 * Peachtree SDK. Results go into a Response, which is serialized and sent back before the socket
 * is closed. The company-specific actions share a pattern: begin a PeachtreeSession with appId,
 * find the company whose Path equals the request's <Company> text, request access, and open the
 * company only on Granted; the session ends before the method returns. Exceptions that an action
 * does not catch reach Handle, which turns them into an ERROR response.
 */
using Sage.Peachtree.API;
using Sage.Peachtree.API.Collections.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Text;

namespace TorraVan
{
    class APIHandler
    {
        /// <summary>
        /// Accepted connection that this handler owns; Handle closes it after replying or failing.
        /// </summary>
        private Socket socket;
        /// <summary>
        /// Identifier passed to every PeachtreeSession.Begin call made here.
        /// </summary>
        private readonly string appId = "YOUR_SAGE50_APPLICATION_ID";
        /// <summary>
        /// Reassigned by each company action, so one instance must run one action at a time;
        /// getCompanyList uses a local session instead.
        /// </summary>
        PeachtreeSession apiSession = null;
        public APIHandler(Socket socket)
        {
            this.socket = socket;
        }
        /// <summary>
        /// Reads the whole request, runs it, and writes a single XML reply, so each connection
        /// carries one request and one response.
        /// </summary>
        public void Handle()
        {
            try
            {
                // Each Receive fills at most 1024 bytes, so a longer request arrives over several
                // loop passes.
                Byte[] bytes = new Byte[1024];
                Char[] chars = new Char[1024];
                // The decoder keeps state between calls, so a multi-byte UTF-8 character split
                // across two Receive calls is still decoded correctly.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                string requestString = null;
                while (true)
                {
                    int numByte = socket.Receive(bytes);
                    // Zero bytes means the peer closed its side; whatever text has arrived is
                    // treated as the full request.
                    if (numByte == 0)
                        break;
                    requestString += new string(chars, 0, decoder.GetChars(bytes, 0, numByte, chars, 0));
                    // Only the end of the accumulated text is checked, so the client must send
                    // "<EOF>" last; bytes after it in the same chunk prevent the match.
                    if (requestString.EndsWith("<EOF>"))
                    {
                        // Replace removes every "<EOF>" in the text, not just the trailing one.
                        requestString = requestString.Replace("<EOF>", "");
                        break;
                    }
                }
                Response response;
                try
                {
                    response = HandleRequest(requestString);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    // The action is read again from the raw request so the error reply still names
                    // the action the client asked for.
                    response = new Response { action = Utility.GetElement("Action", requestString), status = "ERROR", message = ex.Message };
                }
                Console.WriteLine(response.ToString());
                // toXml ends the reply with "<EOF>", the same marker this method waits for on
                // input.
                byte[] msg = Encoding.UTF8.GetBytes(response.toXml());
                socket.Send(msg);
                socket.Close();
                socket.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            finally
            {
                // Runs even when receiving or sending throws, so the connection is closed on every
                // path.
                socket.Close();
            }
        }
        /// <summary>
        /// Maps the &lt;Action&gt; text to one action method; each method fills the shared
        /// response, and HandleRequest returns it unchanged.
        /// </summary>
        public Response HandleRequest(string requestString)
        {
            Response response = new Response();
            string action = Utility.GetElement("Action", requestString);
            response.action = action;
            Console.WriteLine("Starting action " + action);
            switch (action)
            {
                case "Terminate":
                    // Ends the whole process with exit code 1, including the listener and any
                    // other connections, before any reply is sent.
                    Environment.Exit(1);
                    break;
                case "GetCompanyInfoList":
                    getCompanyList(response);
                    break;
                case "ImportLiveSales":
                    saveLiveInvoice(requestString, response);
                    break;
                case "VoidLiveInvoice":
                    voidLiveInvoice(requestString, response);
                    break;
                case "CheckAppAuthorization":
                    checkAppAuthorization(requestString, response);
                    break;
                case "GetModifiedItems":
                    getModifiedItems(requestString, response);
                    break;
                default:
                    // Unknown or missing actions (GetElement returns "" when <Action> is absent)
                    // land here.
                    response.message = "Action not found";
                    response.status = "ERROR";
                    break;
            }
            return response;
        }
        /// <summary>
        /// Only checks whether the app may use the company; it never opens the company or reads
        /// data from it.
        /// </summary>
        public void checkAppAuthorization(string requestXml, Response response)
        {
            string companyPath = Utility.GetElement("Company", requestXml);
            // Create the session
            apiSession = new PeachtreeSession();
            try
            {
                // Initialize API with our app identifier
                apiSession.Begin(appId);
                // Check if our app is authorized for this company file in Sage 50
                CompanyIdentifierList companyList = apiSession.CompanyList();
                // Matching is exact string equality on Path, so the client must send the path as
                // Sage 50 lists it.
                CompanyIdentifier company = companyList.Find(comp => comp.Path == companyPath);
                // Request access
                AuthorizationResult authResult = apiSession.RequestAccess(company);
                Console.WriteLine("AuthResult " + authResult.ToString());
                if (authResult == AuthorizationResult.Granted)
                {
                    response.status = "OK";
                    response.message = "TorraVan got access to Sage 50.";
                }
                else
                {
                    response.status = "ERROR";
                    response.message = "TorraVan does not have access to Sage 50.";
                    // statusCode gives the client a fixed value to test, apart from the
                    // human-readable message.
                    response.statusCode = "APPLICATION_ACCESS_DENIED";
                }
            }
            finally
            {
                // Ending the session here does not stop an exception from continuing up to Handle,
                // which reports it as ERROR.
                apiSession.End();
            }
        }
        /// <summary>
        /// For each &lt;LiveInvoice&gt; block, it reuses the invoice with that reference number or
        /// creates one, merges the block's line items into it, and saves it if it validates. The
        /// final status stays OK only if at least one invoice was saved.
        /// </summary>
        public void saveLiveInvoice(string requestXml, Response response)
        {
            // Set by any successful save, so a failure in a later invoice still leaves status OK,
            // while message and statusCode carry that failure.
            bool saved = false;
            Company companyContext = null;
            // OK is the starting value; the check after cleanup changes it to ERROR when nothing
            // was saved.
            response.status = "OK";
            try
            {
                string companyPath = Utility.GetElement("Company", requestXml);
                apiSession = new PeachtreeSession();
                apiSession.Begin(appId);
                CompanyIdentifierList companies = apiSession.CompanyList();
                Console.WriteLine("companyPath" + companyPath);
                CompanyIdentifier company = companies.Find(comp => comp.Path == companyPath);
                // A missing company is only logged here; execution still continues to
                // RequestAccess with that result.
                if (company == null)
                    Console.WriteLine("companyId not found");
                else
                    Console.WriteLine(company.ToString());
                AuthorizationResult authResult = apiSession.RequestAccess(company);
                Console.WriteLine("AuthResult " + authResult.ToString());
                if (authResult == AuthorizationResult.Granted)
                {
                    companyContext = apiSession.Open(company);
                    // Each list entry is the inner text of one <LiveInvoice> element and is parsed
                    // on its own below.
                    List<string> invoiceList = Utility.GetElementList("LiveInvoice", requestXml);
                    foreach (string itemReceiptXml in invoiceList)
                    {
                        string invoiceRefNum = Utility.GetElement("InvoiceRefNum", itemReceiptXml);
                        SalesInvoice invoice = getInvoiceByRefNum(invoiceRefNum, companyContext);
                        // create a new invoice
                        if (invoice == null)
                        {
                            // New invoices are dated now and tied to the customer Guid from
                            // <CustomerRef>; existing invoices keep their date and customer.
                            invoice = companyContext.Factories.SalesInvoiceFactory.Create();
                            invoice.ReferenceNumber = invoiceRefNum;
                            invoice.Date = DateTime.Now;
                            string customerRef = Utility.GetElement("CustomerRef", itemReceiptXml);
                            // new Guid throws FormatException for text that is not a Guid, which
                            // ends all processing in the catch below.
                            Guid customerGuid = new Guid(customerRef);
                            invoice.CustomerReference = EntityReference.Create<Customer>(customerGuid);
                        }
                        // Fetch all the invoice line items as a list
                        List<String> itemList = Utility.GetElementList("LiveLineItem", itemReceiptXml);
                        // create a dict which maps {uuid} with the sales line referecnce
                        Dictionary<string, SalesInvoiceSalesLine> salesLineDict = new Dictionary<string, SalesInvoiceSalesLine>();
                        // Keys are "{GUID}" in upper case: a Guid whose default string is
                        // "3f2504e0-4f89-11d3-9a0c-0305e82c3301" is stored as
                        // "{3F2504E0-4F89-11D3-9A0C-0305E82C3301}".
                        foreach (var line in invoice.ApplyToSalesLines)
                        {
                            string itemRef = "{" + line.InventoryItemReference.Guid.ToString() + "}";
                            // When an invoice has several lines for the same item, only the first
                            // one is kept for updates.
                            if (!salesLineDict.ContainsKey(itemRef.ToUpper()))
                                salesLineDict.Add(itemRef.ToUpper(), line);
                        }

                        foreach (string itemXml in itemList)
                        {
                            // Parse the string to fetch the itemRef
                            string itemRef = Utility.GetElement("ItemRef", itemXml);
                            SalesInvoiceSalesLine salesLine = null;
                            // The request's ItemRef is compared as sent, so it matches an existing
                            // line only if it uses the same braced, upper-case form as the keys
                            // built above.
                            bool create = !salesLineDict.ContainsKey(itemRef);
                            if (create)
                            {
                                salesLine = invoice.AddSalesLine();
                                salesLine.Description = Utility.GetElement("Description", itemXml);
                                // A missing or unparsable Quantity gives 0, since GetDoubleElement
                                // falls back to 0.
                                salesLine.Quantity = (decimal)Utility.GetDoubleElement("Quantity", itemXml);
                                Guid itemGuid = new Guid(itemRef);
                                salesLine.InventoryItemReference = EntityReference.Create<InventoryItem>(itemGuid);
                                // Registering the new line means a repeated ItemRef later in the
                                // same invoice updates this line instead of adding a second one.
                                salesLineDict.Add(itemRef, salesLine);
                            }
                            else
                            {
                                salesLine = salesLineDict[itemRef];
                                // The request's quantity replaces the line's quantity; it is not
                                // added to it.
                                salesLine.Quantity = (decimal)Utility.GetDoubleElement("Quantity", itemXml);
                            }
                        }
                        // An invoice that fails validation is skipped without any message, and
                        // saved is not set for it.
                        if (invoice.Validate())
                        {
                            invoice.Save();
                            saved = true;
                        }
                    }
                }
                else
                {
                    response.status = "ERROR";
                    response.message = "SolvaRel integration adapter application does not have access in Sage 50.";
                    response.statusCode = "APPLICATION_ACCESS_DENIED";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // The full request is logged along with the error so the failing payload can be
                // inspected.
                Utility.WriteLog("Error occurred while writing live invoice");
                Utility.WriteLog(requestXml);
                Utility.WriteLog(ex.ToString());
                response.message = "Error occurred while writing live invoice. \r\n" + ex.Message;
                response.statusCode = "EXPORT_LIVE_ERROR";
            }
            // Cleanup sits after the catch, so it runs on the success path and after any caught
            // error.
            if (companyContext != null)
                companyContext.Close();
            if (apiSession != null)
                apiSession.End();
            if (!saved)
                response.status = "ERROR";
        }
        /// <summary>
        /// Voids the single invoice named by &lt;InvoiceRefNum&gt;, using the current time as the
        /// void date.
        /// </summary>
        public void voidLiveInvoice(string requestXml, Response response)
        {
            Company companyContext = null;
            response.status = "OK";
            try
            {
                string companyPath = Utility.GetElement("Company", requestXml);
                apiSession = new PeachtreeSession();
                apiSession.Begin(appId);
                CompanyIdentifierList companies = apiSession.CompanyList();
                CompanyIdentifier company = companies.Find(comp => comp.Path == companyPath);
                AuthorizationResult authResult = apiSession.RequestAccess(company);
                Console.WriteLine("AuthResult " + authResult.ToString());
                if (authResult == AuthorizationResult.Granted)
                {
                    companyContext = apiSession.Open(company);
                    string invoiceRefNum = Utility.GetElement("InvoiceRefNum", requestXml);
                    SalesInvoice invoice = getInvoiceByRefNum(invoiceRefNum, companyContext);
                    if (invoice != null)
                    {
                        invoice.Void(DateTime.Now);
                    }
                    else
                    {
                        // A reference number with no matching invoice is reported as an error;
                        // nothing is voided.
                        response.message = "Could not void live invoice, " + invoiceRefNum + " not found.";
                        response.status = "ERROR";
                    }
                }
                else
                {
                    // Any result other than Granted is reported with this pending message,
                    // whatever the actual authorization result was.
                    response.message = "AuthResult Pending - Restart Sage 50 and allow access for TorraVan";
                    response.status = "ERROR";
                    response.statusCode = "AuthResult Pending";
                    Utility.WriteLog(response.message);
                    Console.WriteLine(response.message);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Utility.WriteLog("Error occurred while voiding live invoice");
                Utility.WriteLog(requestXml);
                Utility.WriteLog(ex.ToString());
                // The exception text is written only to the log; the client receives this fixed
                // message.
                response.message = "Error occurred while voiding live invoice";
                response.status = "ERROR";
            }
            if (companyContext != null)
                companyContext.Close();
            if (apiSession != null)
                apiSession.End();
        }
        /// <summary>
        /// Finds the invoice by reference number through a filtered load; it returns the first
        /// loaded match, or null when there is none.
        /// </summary>
        public SalesInvoice getInvoiceByRefNum(string invoiceRefNum, Company companyContext)
        {
            SalesInvoice invoice = null;
            SalesInvoiceList invoiceList = companyContext.Factories.SalesInvoiceFactory.List();
            LoadModifiers loadModifiers = LoadModifiers.Create();
            loadModifiers.Filters =
                FilterExpression.Equal(
                    FilterExpression.Property("SalesInvoice.ReferenceNumber"),
                    FilterExpression.Constant(invoiceRefNum)
                );
            // Load runs the query with the filter, so only invoices with an equal ReferenceNumber
            // end up in the list.
            invoiceList.Load(loadModifiers);
            if (invoiceList.Count > 0)
                invoice = invoiceList[0];
            return invoice;
        }
        /// <summary>
        /// Builds an &lt;Items&gt; XML document of active inventory items saved at or after
        /// &lt;DateModifiedFrom&gt; and puts it in response.data. It has no catch, so errors reach
        /// Handle after the finally block closes the company and ends the session.
        /// </summary>
        public void getModifiedItems(string requestXml, Response response)
        {
            string xml = "<Items>\n";
            string companyPath = Utility.GetElement("Company", requestXml);
            // A missing DateModifiedFrom defaults to now, which selects items saved from this
            // moment on. Text in any format other than "yyyy-MM-dd HH:mm:ss.fff" throws before any
            // session begins.
            DateTime fromDate = Utility.GetTimestampElement("DateModifiedFrom", requestXml);
            apiSession = new PeachtreeSession();
            Company companyContext = null;
            try
            {
                apiSession.Begin(appId);
                CompanyIdentifierList companies = apiSession.CompanyList();
                CompanyIdentifier company = companies.Find(comp => comp.Path == companyPath);
                AuthorizationResult authResult = apiSession.RequestAccess(company);
                Console.WriteLine("AuthResult " + authResult.ToString());
                // When access is not granted, the reply carries an empty <Items></Items> and
                // leaves status as its default empty string.
                if (authResult == AuthorizationResult.Granted)
                {
                    companyContext = apiSession.Open(company);
                    InventoryItemList items = companyContext.Factories.InventoryItemFactory.List();
                    LoadModifiers loadModifiers = LoadModifiers.Create();
                    loadModifiers.Filters =
                        FilterExpression.GreaterThanOrEqual(
                            FilterExpression.Property("InventoryItem.LastSavedAt"),
                            FilterExpression.Constant(fromDate)
                        );
                    items.Load(loadModifiers);
                    foreach (InventoryItem item in items)
                    {
                        // Items marked inactive are left out even when they match the date filter.
                        if (item.IsInactive) continue;
                        xml += "<Item>\n";
                        // Text fields are escaped with SecurityElement.Escape so characters such
                        // as & and < cannot break the XML; numeric and enum values are formatted
                        // directly.
                        xml += "<ItemId>" + SecurityElement.Escape(item.ID) + "</ItemId>\n";
                        xml += "<Description>" + SecurityElement.Escape(item.Description) + "</Description>\n";
                        xml += "<Category>" + SecurityElement.Escape(item.Category) + "</Category>\n";
                        xml += "<Note>" + SecurityElement.Escape(item.Note) + "</Note>\n";
                        xml += "<PartNumber>" + SecurityElement.Escape(item.PartNumber) + "</PartNumber>\n";
                        xml += "<IsTaxable>" + string.Format("{0}", item.IsTaxable) + "</IsTaxable>\n";
                        xml += "<SalesTaxType>" + string.Format("{0}", item.SalesTaxType) + "</SalesTaxType>\n";
                        // Each price level writes three sibling elements with no wrapper, so a
                        // reader must pair name, price and level by their order.
                        foreach (PriceLevel pl in item.PriceLevels)
                        {
                            xml += "<PriceLevelName>" + SecurityElement.Escape(pl.Name) + "</PriceLevelName>\n";
                            xml += "<PriceLevel>" + string.Format("{0}", pl.UnitPrice) + "</PriceLevel>\n";
                            xml += "<Level>" + string.Format("{0}", pl.Level) + "</Level>\n";
                        }
                        // Quantities are evaluated as of the current time, not as of the date
                        // filter.
                        xml += "<QuantityAvailable>" + string.Format("{0}", item.QuantityAvailable(DateTime.Now)) + "</QuantityAvailable>\n";
                        xml += "<QuantityOnHand>" + string.Format("{0}", item.QuantityOnHand(DateTime.Now)) + "</QuantityOnHand>\n";
                        // Each custom field becomes a <CustomField> with an escaped key and an
                        // escaped string form of its value.
                        item.CustomFieldValues.ToList().ForEach(x => xml += "<CustomField><Key>" + SecurityElement.Escape(x.Key) + "</Key>" + "<Value>" + SecurityElement.Escape(string.Format("{0}", x.Value)) + "</Value>" + "</CustomField>\n");
                        xml += "<Classification>" + string.Format("{0}", item.Classification) + "</Classification>\n";
                        xml += "</Item>\n";
                    }
                }
            }
            finally
            {
                if (companyContext != null)
                    companyContext.Close();
                if (apiSession != null)
                    apiSession.End();
            }
            xml += "</Items>";
            Console.WriteLine(xml);
            response.data = xml;
        }
        /// <summary>
        /// Lists every company Sage 50 reports, as &lt;Company&gt; entries inside
        /// &lt;CompanyList&gt;. It does not use the socket or the apiSession field, which is why
        /// Program can call it on a handler built with a null socket.
        /// </summary>
        public void getCompanyList(Response response)
        {
            response.status = "OK";
            response.message = "";
            // This local variable hides the field, so this method leaves the shared apiSession
            // untouched.
            PeachtreeSession apiSession = null;
            string xml = "<CompanyList>\n";
            try
            {
                apiSession = new PeachtreeSession();
                apiSession.Begin(appId);
                CompanyIdentifierList companyList = apiSession.CompanyList();
                foreach (CompanyIdentifier company in companyList)
                {
                    xml += "<Company>\n";
                    // Company values are inserted without escaping.
                    xml += String.Format("<CompanyName>{0}</CompanyName><Guid>{1}</Guid><Path>{2}</Path><DatabaseName>{3}</DatabaseName>\n",
                        company.CompanyName, company.Guid, company.Path, company.DatabaseName);
                    xml += "</Company>\n";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Utility.WriteLog("Error occurred while getting companies");
                // On failure, the partial XML built so far is logged as context.
                Utility.WriteLog(xml);
                Utility.WriteLog(ex.ToString());
                response.status = "ERROR";
                response.message = "Error occurred while getting companies";
            }
            if (apiSession != null)
                apiSession.End();
            // The closing tag is added even after an error, so data holds whatever companies were
            // listed before the failure.
            xml += "</CompanyList>\n";
            response.data = xml;
        }
    }
}
