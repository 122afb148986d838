// Stand-in for the Sage 50 SDK: customers, entity references and the sales invoices saved in company.json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Sage.Peachtree.API
{
    public class Customer
    {
        public Guid Guid { get; set; }
    }

    public class EntityReference
    {
        public Guid Guid { get; set; }

        public static EntityReference<T> Create<T>(Guid guid)
        {
            return new EntityReference<T> { Guid = guid };
        }
    }

    public class EntityReference<T> : EntityReference
    {
    }

    public class SalesInvoiceSalesLine
    {
        public EntityReference<InventoryItem> InventoryItemReference { get; set; }
        public string Description { get; set; }
        public decimal Quantity { get; set; }
    }

    public class SalesInvoice
    {
        [JsonIgnore]
        internal Company Company { get; set; }
        [JsonInclude]
        internal Guid Key { get; set; }
        public string ReferenceNumber { get; set; }
        public DateTime Date { get; set; }
        public EntityReference<Customer> CustomerReference { get; set; }
        public List<SalesInvoiceSalesLine> ApplyToSalesLines { get; set; } = new List<SalesInvoiceSalesLine>();
        [JsonInclude]
        internal bool IsVoid { get; set; }
        [JsonInclude]
        internal DateTime? VoidDate { get; set; }

        public SalesInvoiceSalesLine AddSalesLine()
        {
            SalesInvoiceSalesLine line = new SalesInvoiceSalesLine();
            ApplyToSalesLines.Add(line);
            return line;
        }

        public bool Validate()
        {
            CompanyFile data = Company.Read();
            return !string.IsNullOrEmpty(ReferenceNumber)
                && CustomerReference != null
                && data.Customers.Any(customer => customer.Guid == CustomerReference.Guid)
                && ApplyToSalesLines.All(line => line.InventoryItemReference != null
                    && data.InventoryItems.Any(item => item.Guid == line.InventoryItemReference.Guid));
        }

        public void Save()
        {
            Company.Update(data =>
            {
                int index = data.SalesInvoices.FindIndex(invoice => invoice.Key == Key);
                if (index < 0)
                    data.SalesInvoices.Add(this);
                else
                    data.SalesInvoices[index] = this;
            });
        }

        public void Void(DateTime date)
        {
            IsVoid = true;
            VoidDate = date;
            Save();
        }
    }

    public class SalesInvoiceList : EntityList<SalesInvoice>
    {
        internal SalesInvoiceList(Func<List<SalesInvoice>> source) : base(source)
        {
        }
    }
}
