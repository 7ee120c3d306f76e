/*
 * Works on enterprise-mode site list XML and on the shared list that the machine-wide policy
 * points at. Merge combines a personal list with the shared one, and UpdateVersion rewrites the
 * version attribute of a list. ReadCommonMergedList and CanAccessToCommonMergedList fetch the
 * shared list over HTTP from the configured address. IsCommonMergedListConfigured compares the
 * machine-wide policy value with that address, and ContainsKeyUri looks up a site in a list file.
 * No state is kept between calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;

namespace IE11Retire.Core
{
    public class SiteListService : ISiteListService
    {
        /// <inheritdoc />
        public string Merge(string existing, string common, Action<string> log)
        {
            // When one side is null or empty, the other is returned unchanged and unparsed, so
            // even malformed XML passes through.
            if (string.IsNullOrEmpty(existing))
                return common;
            if (string.IsNullOrEmpty(common))
                return existing;
            using (var existingStream = new MemoryStream(Encoding.UTF8.GetBytes(existing)))
            using (var commonStream = new MemoryStream(Encoding.UTF8.GetBytes(common)))
            {
                // 既存のマージドサイトリストの内容
                var eDoc = XDocument.Load(existingStream);

                // 共通マージドリストの内容
                var cDoc = XDocument.Load(commonStream);

                // created-byは初期登録時のデータを参照する仕様
                // 共通マージドリスト更新時に初期登録時のデータを更新し変更を検知させない
                eDoc.Root.Elements("created-by").Remove();
                cDoc.Root.Elements("created-by").Remove();

                // 既存の site タグ URL を抽出
                var eUrls = eDoc.Root.Elements("site").Select(e => e.Attribute("url")?.Value);

                // 共通リストのサイトリストと重複している URLを抽出
                var cDuplicateUrls = cDoc.Root.Elements("site").Select(e => e.Attribute("url")?.Value)
                    .Where(e => eUrls.Contains(e));

                // The personal list always wins: a shared site whose url already appears there is
                // logged and dropped. For example, personal sites A and B with shared sites B and
                // C log B and end as A, B, C.
                if (cDuplicateUrls.Any())
                {
                    log($"URL が重複しています。重複 URL: {string.Join(", ", cDuplicateUrls.ToArray())}");
                    // Sites without a url attribute compare as null, so a shared site lacking url
                    // is dropped when a personal one also lacks it.
                    cDoc.Root.Elements("site").Where(e => cDuplicateUrls.Contains(e.Attribute("url")?.Value))
                        .Remove();
                }

                // 既存の shared-cookie タグ host と name 組み合わせを抽出
                var eHost = eDoc.Root.Elements("shared-cookie")
                    .Where(e => e.Attribute("host")?.Value != null && e.Attribute("name")?.Value != null).Select(
                        e => (e.Attribute("host")?.Value, e.Attribute("name")?.Value));

                // 共通リストのサイトリストと重複しているhostとnameの組み合わせを抽出
                var cHostDuplicate = cDoc.Root.Elements("shared-cookie")
                    .Where(e => e.Attribute("host")?.Value != null && e.Attribute("name")?.Value != null).Select(
                        e => (e.Attribute("host")?.Value, e.Attribute("name")?.Value))
                    .Where(e => eHost.Contains(e));

                // A cookie entry is compared on a pair only when both of its attributes exist, and
                // tuples compare by value. An entry without a name attribute is never dropped.
                if (cHostDuplicate.Any())
                {
                    var hostNamePairs = string.Join(", ", cHostDuplicate.Select(e => $"({e.Item1}, {e.Item2})"));
                    log($"Cookie 共有対象のホスト名と Cookie 名の組み合わせが重複しています。重複: {hostNamePairs}");
                    cDoc.Root.Elements("shared-cookie").Where(e =>
                        cHostDuplicate.Contains((e.Attribute("host")?.Value, e.Attribute("name")?.Value))).Remove();
                }

                // 既存の shared-cookie タグから domain と name 組み合わせを抽出
                var eDomain = eDoc.Root.Elements("shared-cookie")
                    .Where(e => e.Attribute("domain")?.Value != null && e.Attribute("name")?.Value != null).Select(
                        e => (e.Attribute("domain")?.Value, e.Attribute("name")?.Value));

                // 共通リストのサイトリストと重複しているdomainとnameの組み合わせを抽出
                var cDomainDuplicate = cDoc.Root.Elements("shared-cookie")
                    .Where(e => e.Attribute("domain")?.Value != null && e.Attribute("name")?.Value != null).Select(
                        e => (e.Attribute("domain")?.Value, e.Attribute("name")?.Value))
                    .Where(e => eDomain.Contains(e));

                // The host pass and this domain pass run separately, so an entry carrying both
                // host and domain can be dropped by either.
                if (cDomainDuplicate.Any())
                {
                    var domainNamePairs = string.Join(", ", cDomainDuplicate.Select(e => $"({e.Item1}, {e.Item2})"));
                    log($"Cookie 共有対象のドメイン名と Cookie 名の組み合わせが重複しています。重複: {domainNamePairs}");
                    cDoc.Root.Elements("shared-cookie").Where(e =>
                        cDomainDuplicate.Contains((e.Attribute("domain")?.Value, e.Attribute("name")?.Value)))
                        .Remove();
                }

                // 共通のリストを個人のリストに付け加える
                eDoc.Root.Add(cDoc.Root?.Nodes());
                // All remaining child nodes of the shared root, comments included, are appended
                // after the personal entries. The shared root's attributes, such as version, are
                // not copied, so the personal root's attributes stay.
                return eDoc.ToString();
            }
        }

        /// <inheritdoc />
        public string UpdateVersion(string content, string version)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(content)))
            {
                // A load failure throws XmlException; the root must be site-list and must already
                // carry a non-empty version, otherwise InvalidOperationException is thrown.
                var xml = XElement.Load(stream);
                if (xml.Name != "site-list")
                {
                    throw new InvalidOperationException($"エンタープライズモードサイトリストのスキーマが不適切です。root 要素に site-list タグではなく {xml.Name} が設定されています。");
                }

                var versionAttribute = xml.Attributes().SingleOrDefault(e => e.Name == "version");
                if (string.IsNullOrEmpty(versionAttribute?.Value))
                {
                    throw new InvalidOperationException($"エンタープライズモードサイトリストのバージョンが設定されていません。");
                }

                // Only the existing attribute is overwritten; no other part of the list changes,
                // and the returned text has no XML declaration.
                versionAttribute.Value = version.ToString();
                return xml.ToString();
            }
        }

        /// <inheritdoc />
        public bool CanAccessToCommonMergedList(HttpClient httpClient = null)
        {
            try
            {
                if (httpClient == null)
                {
                    httpClient = new HttpClient();
                }

                // Tls1.2 で接続できるように変更
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;
                // SecurityProtocol is process-wide, so it affects every later request too. The
                // request is waited on synchronously, and any exception, such as no network,
                // yields false just like a non-success status.
                var response = httpClient.GetAsync(Constants.CommonMergedList).GetAwaiter().GetResult();
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <inheritdoc/>
        public bool IsCommonMergedListConfigured()
        {
            var keyLocalMachine = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Edge";
            // Only the machine-wide value is compared, matching what ConfigureIEMode writes.
            var resultCmlOnHklm = Registry.GetValue(keyLocalMachine, "InternetExplorerIntegrationSiteList", null);

            var list = resultCmlOnHklm?.ToString();
            var path = RemoveTrailingSlash(list);
            var result = RemoveTrailingSlash(Constants.CommonMergedList);
            // Trailing slashes and backslashes are trimmed from both sides and case is ignored, so
            // a value ending in '/' matches the address without it. A missing value is null and
            // never matches.
            return result.Equals(path, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        ///  末尾のスラッシュを削除する
        /// </summary>
        /// <param name="directoryPath">スラッシュを削除するパス</param>
        /// <returns>スラッシュを削除した文字列</returns>
        private string RemoveTrailingSlash(string directoryPath)
        {
            return directoryPath?.TrimEnd('/', '\\');
        }

        /// <inheritdoc/>
        public string ReadCommonMergedList(HttpClient httpClient = null)
        {
            try
            {
                if (httpClient == null)
                {
                    httpClient = new HttpClient();
                }

                // Tls1.2 で接続できるように変更
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;

                var response = httpClient.GetAsync(Constants.CommonMergedList).GetAwaiter().GetResult();
                // Null stands for both a non-success status and any failure, so callers cannot
                // tell them apart.
                if (response.IsSuccessStatusCode)
                {
                    return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }

                return null;
            }
            catch
            {
                return null;
            }
        }
        
        /// <inheritdoc/>
        public bool ContainsKeyUri(string list, string keySiteName)
        {
            // list is a file path read from disk; a missing file or malformed XML throws.
            using (var listStream = new MemoryStream(File.ReadAllBytes(list)))
            {
                // エンタープライズモードサイトリストの内容
                var doc = XDocument.Load(listStream);

                if (doc.Root == null)
                {
                    throw new InvalidOperationException($"エンタープライズモードサイトリストの root 要素が存在しません。");
                }

                // The match is exact and case-sensitive, with none of the trailing-slash trimming
                // used in IsCommonMergedListConfigured.
                return doc.Root.Elements("site").Select(e => e.Attribute("url")?.Value)
                    .Any(url => url == keySiteName);
            }
        }
    }
}
