// Stand-in for Redmine.Net.Api.RedmineManager (the NuGet package is not served). Instead of the REST
// calls it keeps the issues of each host in memory: CreateObject stores an issue, GetObject/GetObjects
// read them (filtered by project_id, tracker_id, status_id, offset and limit), UpdateObject replaces one.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

using Redmine.Net.Api.Types;

namespace Redmine.Net.Api
{
    public class RedmineException : Exception
    {
        public RedmineException(string message) : base(message)
        {
        }
    }

    public class RedmineManager
    {
        private static readonly Dictionary<string, List<Issue>> hosts = new Dictionary<string, List<Issue>>();

        private readonly List<Issue> issues;

        /// <summary>
        /// No connection is made here and the API key is never checked, unlike the library, which
        /// sends REST requests to the host. Managers created with the same host string share one
        /// in-memory issue list through the static table.
        /// </summary>
        public RedmineManager(string host, string apiKey)
        {
            if (string.IsNullOrEmpty(host))
            {
                throw new RedmineException("The host is null or empty.");
            }

            Host = host;
            ApiKey = apiKey;

            lock (hosts)
            {
                if (!hosts.TryGetValue(host, out issues))
                {
                    issues = new List<Issue>();
                    hosts.Add(host, issues);
                }
            }
        }

        public string Host { get; }
        public string ApiKey { get; }

        public T CreateObject<T>(T obj) where T : class, new()
        {
            Issue issue = AsIssue(obj);

            lock (issues)
            {
                if (issue.Id == 0)
                {
                    issue.Id = issues.Count == 0 ? 1 : issues.Max(i => i.Id) + 1;
                }
                else if (issues.Any(i => i.Id == issue.Id))
                {
                    throw new RedmineException(string.Format("Issue {0} already exists.", issue.Id));
                }

                issue.CreatedOn ??= DateTime.Now;
                issue.UpdatedOn ??= issue.CreatedOn;
                issues.Add(issue);
            }

            return obj;
        }

        public T GetObject<T>(string id, NameValueCollection parameters) where T : class, new()
        {
            // This stub ignores the parameters and looks the issue up only by its id.
            AsIssue(new T());

            lock (issues)
            {
                Issue issue = issues.SingleOrDefault(i => i.Id.ToString() == id);

                if (issue == null)
                {
                    throw new RedmineException("Not Found");
                }

                return issue as T;
            }
        }

        public List<T> GetObjects<T>(NameValueCollection parameters) where T : class, new()
        {
            AsIssue(new T());

            IEnumerable<Issue> result;

            lock (issues)
            {
                result = issues.ToList();
            }

            result = Filter(result, parameters?["project_id"], i => i.Project);
            result = Filter(result, parameters?["tracker_id"], i => i.Tracker);

            string status = parameters?["status_id"];
            if (status != "*")
            {
                result = Filter(result, status, i => i.Status);
            }

            if (int.TryParse(parameters?["offset"], out int offset))
            {
                result = result.Skip(offset);
            }

            if (int.TryParse(parameters?["limit"], out int limit))
            {
                result = result.Take(limit);
            }

            return result.Cast<T>().ToList();
        }

        public void UpdateObject<T>(string id, T obj) where T : class, new()
        {
            Issue issue = AsIssue(obj);

            lock (issues)
            {
                int index = issues.FindIndex(i => i.Id.ToString() == id);

                if (index < 0)
                {
                    throw new RedmineException("Not Found");
                }

                issue.UpdatedOn = DateTime.Now;
                issues[index] = issue;
            }
        }

        private static IEnumerable<Issue> Filter(IEnumerable<Issue> issues, string value, Func<Issue, IdentifiableName> field)
        {
            if (string.IsNullOrEmpty(value))
            {
                return issues;
            }

            return issues.Where(i => field(i)?.Id.ToString() == value);
        }

        /// <summary>
        /// The library handles projects, users and other types, but this stub accepts only Issue;
        /// any other type throws NotSupportedException.
        /// </summary>
        private static Issue AsIssue(object obj)
        {
            if (obj is Issue issue)
            {
                return issue;
            }

            throw new NotSupportedException(string.Format("This Redmine stand-in holds issues only, not {0}.", obj.GetType().Name));
        }
    }
}
