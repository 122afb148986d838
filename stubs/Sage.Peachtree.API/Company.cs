// Stand-in for the Sage 50 SDK: an open company, read from and written to its company.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Sage.Peachtree.API
{
    internal class CompanyFile
    {
        public string CompanyName { get; set; }
        public Guid Guid { get; set; }
        public string DatabaseName { get; set; }
        public List<string> AllowedApplicationIds { get; set; } = new List<string>();
        public List<Customer> Customers { get; set; } = new List<Customer>();
        public List<InventoryItem> InventoryItems { get; set; } = new List<InventoryItem>();
        public List<SalesInvoice> SalesInvoices { get; set; } = new List<SalesInvoice>();
    }

    public class Company
    {
        internal const string FileName = "company.json";
        private static readonly object fileLock = new object();
        private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions { WriteIndented = true };
        private readonly string file;

        internal Company(string path)
        {
            file = Path.Combine(path, FileName);
            Factories = new CompanyFactories(this);
        }

        public CompanyFactories Factories { get; }

        // Each call reads or writes company.json anew, so an open company holds nothing to release.
        public void Close()
        {
        }

        internal CompanyFile Read()
        {
            lock (fileLock)
                return JsonSerializer.Deserialize<CompanyFile>(File.ReadAllText(file), jsonOptions);
        }

        internal void Update(Action<CompanyFile> change)
        {
            lock (fileLock)
            {
                CompanyFile data = Read();
                change(data);
                File.WriteAllText(file, JsonSerializer.Serialize(data, jsonOptions));
            }
        }
    }

    public class CompanyFactories
    {
        internal CompanyFactories(Company company)
        {
            SalesInvoiceFactory = new SalesInvoiceFactory(company);
            InventoryItemFactory = new InventoryItemFactory(company);
        }

        public SalesInvoiceFactory SalesInvoiceFactory { get; }
        public InventoryItemFactory InventoryItemFactory { get; }
    }

    public class SalesInvoiceFactory
    {
        private readonly Company company;

        internal SalesInvoiceFactory(Company company)
        {
            this.company = company;
        }

        public SalesInvoice Create()
        {
            return new SalesInvoice { Company = company, Key = Guid.NewGuid() };
        }

        public SalesInvoiceList List()
        {
            return new SalesInvoiceList(() =>
            {
                List<SalesInvoice> invoices = company.Read().SalesInvoices;
                invoices.ForEach(invoice => invoice.Company = company);
                return invoices;
            });
        }
    }

    public class InventoryItemFactory
    {
        private readonly Company company;

        internal InventoryItemFactory(Company company)
        {
            this.company = company;
        }

        public InventoryItemList List()
        {
            return new InventoryItemList(() => company.Read().InventoryItems);
        }
    }
}
