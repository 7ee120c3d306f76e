/*
 * Declares the site list operations SiteListService implements: merging, versioning, lookup, and
 * reading or checking the shared list at the configured address. Both HTTP methods accept an
 * optional client and create their own when none is passed.
 */
using System;
using System.Net.Http;

namespace IE11Retire.Core
{
    /// <summary>
    /// Merge returns the other argument unchanged when one is null or empty, and favours personal
    /// entries over duplicated shared ones. In ContainsKeyUri, list is the path of a site list
    /// file, and the key must equal a site url attribute exactly.
    /// </summary>
    public interface ISiteListService
    {
        /// <summary>
        /// 共通と個別のマージドサイトリストを site 要素単位でマージしたマージドサイトリストを生成する
        /// </summary>
        /// <param name="existing">個人のマージドサイトリスト</param>
        /// <param name="common">共通のサイトリスト</param>
        /// <param name="log">ログ出力用の Action</param>
        /// <returns>マージしたマージドサイトリスト</returns>
        /// <exception cref="InvalidOperationException">スキーマが不適切な場合など</exception>
        string Merge(string existing, string common, Action<string> log);

        /// <summary>
        /// 指定した内容でサイトリストの version 属性を更新する
        /// 発行されたバージョン番号をインクリメントして追加する形式のサイトリストに対応。
        /// </summary>
        /// <param name="content">サイトリストの内容</param>
        /// <param name="version">更新するバージョン</param>
        /// <returns>version を更新した、サイトリストの内容</returns>
        /// <exception cref="InvalidOperationException">スキーマが不適切な場合など</exception>
        string UpdateVersion(string content, string version);

        /// <summary>
        /// 共通マージドリストにアクセス可能であるか否か
        /// </summary>
        /// <returns>アクセス可能であるか否か</returns>

        bool CanAccessToCommonMergedList(HttpClient httpClient = null);

        /// <summary>
        /// 指定したサイトリスト内に同じキーの site が存在すればtrueを返却する
        /// </summary>
        /// <param name="list">指定のサイトリスト</param>
        /// <param name="keySiteName">指定したキー（URL）</param>
        /// <returns></returns>
        bool ContainsKeyUri(string list, string keySiteName);

        /// <summary>
        /// 共通マージドリストが設定済みか否か
        /// </summary>
        /// <returns></returns>
        bool IsCommonMergedListConfigured();

        /// <summary>
        /// 共通マージドリストの内容を取得する
        /// </summary>
        /// <returns>共通マージドリストの内容</returns>

        string ReadCommonMergedList(HttpClient httpClient = null);
    }
}
