// Stand-in for the Sage 50 SDK: the session over the companies found under the folder PEACHTREE_DATA names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Sage.Peachtree.API
{
    public enum AuthorizationResult
    {
        Granted,
        Pending
    }

    public class CompanyIdentifier
    {
        public string CompanyName { get; internal set; }
        public Guid Guid { get; internal set; }
        public string Path { get; internal set; }
        public string DatabaseName { get; internal set; }
    }

    public class CompanyIdentifierList : List<CompanyIdentifier>
    {
    }

    public class PeachtreeSession
    {
        private string applicationKey;

        public void Begin(string applicationKey)
        {
            this.applicationKey = applicationKey;
        }

        public void End()
        {
            applicationKey = null;
        }

        public CompanyIdentifierList CompanyList()
        {
            string folder = Environment.GetEnvironmentVariable("PEACHTREE_DATA");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                throw new DirectoryNotFoundException("PEACHTREE_DATA does not name a folder of companies: " + folder);
            CompanyIdentifierList companies = new CompanyIdentifierList();
            foreach (string directory in Directory.GetDirectories(folder).OrderBy(d => d))
            {
                if (!File.Exists(System.IO.Path.Combine(directory, Company.FileName)))
                    continue;
                string path = System.IO.Path.GetFullPath(directory);
                CompanyFile file = new Company(path).Read();
                companies.Add(new CompanyIdentifier
                {
                    CompanyName = file.CompanyName,
                    Guid = file.Guid,
                    Path = path,
                    DatabaseName = file.DatabaseName
                });
            }
            return companies;
        }

        public AuthorizationResult RequestAccess(CompanyIdentifier company)
        {
            if (company == null || applicationKey == null || !CompanyList().Any(c => c.Path == company.Path))
                return AuthorizationResult.Pending;
            return new Company(company.Path).Read().AllowedApplicationIds.Contains(applicationKey)
                ? AuthorizationResult.Granted
                : AuthorizationResult.Pending;
        }

        public Company Open(CompanyIdentifier company)
        {
            return new Company(company.Path);
        }
    }
}
