/*
 * Unit tests for SiteListService covering how a personal site list is merged with the shared one,
 * how the version attribute is rewritten, how a site URL is looked up in a file, and how the
 * shared list is fetched over HTTP. The HTTP tests use Serve, which starts an HttpListener on the
 * host of Constants.CommonMergedList and answers a single request, so each service call gets its
 * own listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace IE11Retire.Core.Tests
{
    public class SiteListServiceTests
    {
        private readonly SiteListService service = new SiteListService();

        [Fact]
        public void Merge_KeepsPersonalSiteAndAppendsOtherSharedSites()
        {
            // b.example appears in both lists with different open-in values; the asserts require
            // the personal entry to win and be reported once in the log.
            var personal = "<site-list version=\"1\"><site url=\"a.example\"><open-in>IE11</open-in></site><site url=\"b.example\"><open-in>IE11</open-in></site></site-list>";
            var shared = "<site-list version=\"9\"><site url=\"b.example\"><open-in>None</open-in></site><site url=\"c.example\"><open-in>IE11</open-in></site></site-list>";
            var log = new List<string>();

            var merged = XElement.Parse(service.Merge(personal, shared, log.Add));

            Assert.Equal("1", merged.Attribute("version").Value);
            // Order is personal sites first, then shared sites not already present: a, b from
            // personal, then c from shared.
            Assert.Equal(new[] { "a.example", "b.example", "c.example" }, merged.Elements("site").Select(e => e.Attribute("url").Value));
            Assert.Equal("IE11", merged.Elements("site").Single(e => e.Attribute("url").Value == "b.example").Element("open-in").Value);
            Assert.Contains("b.example", Assert.Single(log));
        }

        [Fact]
        public void Merge_DropsSharedCookiesDuplicatedByHostOrDomainWithName()
        {
            // Cookies are duplicates when host or domain and name both match: shared sid and tok
            // are dropped, while "other" and the nameless host cookie stay, giving 2 + 2 = 4.
            var personal = "<site-list version=\"1\"><shared-cookie host=\"h.example\" name=\"sid\" /><shared-cookie domain=\".d.example\" name=\"tok\" /></site-list>";
            var shared = "<site-list version=\"2\"><shared-cookie host=\"h.example\" name=\"sid\" /><shared-cookie host=\"h.example\" name=\"other\" />" +
                         "<shared-cookie domain=\".d.example\" name=\"tok\" /><shared-cookie host=\"h.example\" /></site-list>";
            var log = new List<string>();

            var merged = XElement.Parse(service.Merge(personal, shared, log.Add));

            Assert.Equal(4, merged.Elements("shared-cookie").Count());
            Assert.Single(merged.Elements("shared-cookie"), e => (string)e.Attribute("name") == "sid");
            Assert.Single(merged.Elements("shared-cookie"), e => (string)e.Attribute("name") == "tok");
            // One log line per dropped cookie, in shared-list order, formatted as "(host or
            // domain, name)".
            Assert.Equal(2, log.Count);
            Assert.Contains("(h.example, sid)", log[0]);
            Assert.Contains("(.d.example, tok)", log[1]);
        }

        [Fact]
        public void Merge_ReturnsOtherSideWhenOneIsNullOrEmpty()
        {
            // When one side is null or empty the other string comes back unchanged and is not
            // parsed, so even non-XML passes through.
            Assert.Equal("not xml", service.Merge(null, "not xml", _ => { }));
            Assert.Equal("not xml", service.Merge("not xml", string.Empty, _ => { }));
        }

        [Fact]
        public void UpdateVersion_RewritesVersionAttribute()
        {
            var updated = service.UpdateVersion("<site-list version=\"3\"><site url=\"a.example\" /></site-list>", "4");

            Assert.Equal("4", XElement.Parse(updated).Attribute("version").Value);
        }

        [Fact]
        public void UpdateVersion_ThrowsForOtherRootOrMissingVersion()
        {
            // A root other than site-list, or a site-list without a version attribute, both raise
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => service.UpdateVersion("<rules version=\"3\" />", "4"));
            Assert.Throws<InvalidOperationException>(() => service.UpdateVersion("<site-list />", "4"));
        }

        [Fact]
        public void ContainsKeyUri_FindsOnlyAnExactUrl()
        {
            // GetTempFileName creates an empty file; the finally block deletes it even when an
            // assert fails.
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "<site-list version=\"1\"><site url=\"a.example/path\" /></site-list>");

                Assert.True(service.ContainsKeyUri(path, "a.example/path"));
                // Matching is exact: a case change or a trailing slash is not found.
                Assert.False(service.ContainsKeyUri(path, "A.example/path"));
                Assert.False(service.ContainsKeyUri(path, "a.example/path/"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void CommonMergedList_IsReadFromTheConfiguredAddress()
        {
            // Each Serve answers only one request, so reading and checking access need separate
            // calls.
            Assert.Equal("<site-list version=\"7\" />", Serve(200, "<site-list version=\"7\" />", () => service.ReadCommonMergedList()));
            Assert.True(Serve(200, "<site-list version=\"7\" />", () => service.CanAccessToCommonMergedList()));
        }

        [Fact]
        public void CommonMergedList_NotFoundGivesNullAndFalse()
        {
            // A 404 gives null from the read and false from the access check.
            Assert.Null(Serve(404, string.Empty, () => service.ReadCommonMergedList()));
            Assert.False(Serve(404, string.Empty, () => service.CanAccessToCommonMergedList()));
        }

        /// <summary>
        /// Answers one request at the CommonMergedList address with the given status and body while call runs.
        /// </summary>
        private static T Serve<T>(int status, string body, Func<T> call)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(new Uri(Constants.CommonMergedList).GetLeftPart(UriPartial.Authority) + "/");
            listener.Start();
            try
            {
                // GetContext blocks on a pool thread until the request arrives while call runs on
                // the test thread; the task is not awaited.
                Task.Run(() =>
                {
                    var context = listener.GetContext();
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                });
                return call();
            }
            finally
            {
                // Closing in finally frees the port for the next Serve even when call throws.
                listener.Close();
            }
        }
    }
}
