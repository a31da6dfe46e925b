using System;
using System.Linq;

namespace DalteTec.Desktop.Views;

/// <summary>
/// The column-default helpers of <see cref="AdvancedOptionsWindow"/>, which use no WPF.
/// </summary>
public partial class AdvancedOptionsWindow
{
    /// <summary>
    /// Applies the Name Search default configuration to a column.
    /// </summary>
    public static void ApplyNameSearchDefaults(ColumnConfiguration col)
    {
        // All three presets set every option, so applying one fully replaces the previous choices.
        col.CharsToMatch = "= 0";  // Exact match (position 0 = 0 characters allowed to differ)
        col.UsePhoneticMatch = false;  // Default to DalteTec (not phonetic)
        col.EquateSynonyms = true;
        col.EquateAddressAbbreviations = false;  // Off for name search
        col.RemoveTitles = true;
        col.RemovePunctuation = true;
        col.RemoveArticles = true;
        col.RemoveCustom = false;
        col.RemoveBlanks = true;
        col.RemoveConsecutiveBlanks = true;
        col.RemoveNumerics = false;
        col.RemoveNonNumerics = false;
        col.CaseSensitive = false;
        col.IgnoreWordOrder = true;
    }

    /// <summary>
    /// Applies the General Search default configuration to a column.
    /// </summary>
    public static void ApplyGeneralSearchDefaults(ColumnConfiguration col)
    {
        col.CharsToMatch = "= 0";  // Exact match (position 0 = 0 characters allowed to differ)
        col.UsePhoneticMatch = false;  // Default to DalteTec (not phonetic)
        col.EquateSynonyms = false;
        col.EquateAddressAbbreviations = false;
        col.RemoveTitles = false;
        col.RemovePunctuation = true;
        col.RemoveArticles = false;
        col.RemoveCustom = false;
        col.RemoveBlanks = false;
        col.RemoveConsecutiveBlanks = true;
        col.RemoveNumerics = false;
        col.RemoveNonNumerics = false;
        col.CaseSensitive = false;
        col.IgnoreWordOrder = false;
    }

    /// <summary>
    /// Applies the Address Search default configuration to a column.
    /// </summary>
    public static void ApplyAddressSearchDefaults(ColumnConfiguration col)
    {
        col.CharsToMatch = "= 0";  // Exact match (position 0 = 0 characters allowed to differ)
        col.UsePhoneticMatch = false;  // Default to DalteTec (not phonetic)
        col.EquateSynonyms = false;
        col.EquateAddressAbbreviations = true;  // ON for address search
        col.RemoveTitles = false;
        col.RemovePunctuation = true;
        col.RemoveArticles = false;
        col.RemoveCustom = false;
        col.RemoveBlanks = false;
        col.RemoveConsecutiveBlanks = true;
        col.RemoveNumerics = false;
        col.RemoveNonNumerics = false;
        col.CaseSensitive = false;
        col.IgnoreWordOrder = false;
    }

    /// <summary>
    /// Determines if a column name matches common address-related patterns.
    /// </summary>
    public static bool IsAddressColumn(string columnName)
    {
        // Null, empty and whitespace names are never address columns.
        if (string.IsNullOrWhiteSpace(columnName))
            return false;

        // Underscores and hyphens become spaces so "Mailing_Address" and "mailing-address" both
        // match "mailing address".
        var name = columnName.ToLowerInvariant()
            .Replace("_", " ")
            .Replace("-", " ");

        var addressPatterns = new[]
        {
            "address",
            "addr",
            "street address",
            "mailing address",
            "billing address",
            "shipping address",
            "home address",
            "work address",
            "business address",
            "physical address",
            "postal address",
            "residence",
            "location",
            "street",
            "street name",
            "street1",
            "street2",
            "address1",
            "address2",
            "address line",
            "addressline",
            "addr1",
            "addr2",
            "city state",
            "city state zip",
            "full address",
            "complete address"
        };

        foreach (var pattern in addressPatterns)
        {
            // Contains already covers equality; because "addr" and "street" are substrings, all
            // longer patterns with them are redundant, and a name such as "streetlight" also
            // matches.
            if (name == pattern || name.Contains(pattern))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Determines if a column name matches common PERSON NAME patterns only.
    /// Company/business names should NOT trigger name search defaults.
    /// </summary>
    public static bool IsNameColumn(string columnName)
    {
        if (string.IsNullOrWhiteSpace(columnName))
            return false;

        // The same normalisation as IsAddressColumn, so both checks see identical text.
        var name = columnName.ToLowerInvariant()
            .Replace("_", " ")
            .Replace("-", " ");

        // Patterns that indicate this is NOT a person name (should use general search)
        var excludePatterns = new[]
        {
            "company",
            "business",
            "organization",
            "organisation",
            "org name",
            "corporation",
            "corp name",
            "firm",
            "employer",
            "vendor",
            "supplier",
            "manufacturer",
            "merchant",
            "retailer",
            "brand",
            "enterprise",
            "product",
            "item",
            "sku",
            "part name",
            "model name",
            "article",
            "city",
            "country",
            "state",
            "province",
            "region",
            "location",
            "address",
            "street",
            "county",
            "district",
            "territory",
            "zip",
            "postal",
            "file",
            "folder",
            "directory",
            "project",
            "account",
            "database",
            "table",
            "column",
            "field",
            "server",
            "host",
            "domain",
            "url",
            "path",
            "application",
            "app name",
            "program",
            "module",
            "package",
            "service",
            "document",
            "report",
            "title",
            "description",
            "category",
            "tag",
            "label",
            "code",
            "id",
            "identifier",
            "reference",
            "number",
            "department",
            "team",
            "group",
            "division",
            "unit",
            "branch",
            "store",
            "shop",
            "office",
            "facility",
            "site",
            "venue",
            "event",
            "campaign",
            "promotion",
        };

        // Check for exclusion patterns first ("id" only as a separate word or suffix)
        var words = name.Split(' ');
        // Exclusions run before indicators, so "company name" or "city" never count as a person
        // name even though "name" or "first" also appear.
        foreach (var pattern in excludePatterns)
        {
            // A plain Contains on "id" would reject names such as "individual"; this checks for a
            // separate word or a suffix instead. "Paid" still ends in "id" and is excluded.
            if (pattern == "id"
                ? Array.IndexOf(words, "id") >= 0 || name.EndsWith("id")
                : name.Contains(pattern))
                return false;
        }

        // Short indicators like "first", "last" and "middle" match by substring, so "lastname"
        // matches and so does "last login"; "username" counts as a person name.
        var nameIndicators = new[]
        {
            "first name",
            "firstname",
            "fname",
            "last name",
            "lastname",
            "lname",
            "full name",
            "fullname",
            "middle name",
            "middlename",
            "mname",
            "given name",
            "givenname",
            "family name",
            "familyname",
            "surname",
            "forename",
            "maiden name",
            "nickname",
            "alias",
            "customer name",
            "customername",
            "employee name",
            "employeename",
            "patient name",
            "patientname",
            "client name",
            "clientname",
            "contact name",
            "contactname",
            "user name",
            "username",
            "member name",
            "membername",
            "student name",
            "studentname",
            "teacher name",
            "teachername",
            "author name",
            "authorname",
            "owner name",
            "ownername",
            "buyer name",
            "buyername",
            "seller name",
            "sellername",
            "applicant name",
            "applicantname",
            "candidate name",
            "candidatename",
            "recipient name",
            "recipientname",
            "sender name",
            "sendername",
            "person",
            "individual",
            "first",
            "last",
            "middle"
        };

        // More restrictive matching - only exact "name" or name-related compound words
        foreach (var indicator in nameIndicators)
        {
            // Both "title" and "article" are exclusions, so a column named "title" is never
            // treated as a name.
            if (name == indicator || name.Contains(indicator))
                return true;
        }

        // "name" alone only if it's exactly "name" (not "company name" or similar)
        if (name == "name")
            return true;

        // Reached for "name" variants such as "display name" that are neither excluded nor listed.
        return false;
    }
}
