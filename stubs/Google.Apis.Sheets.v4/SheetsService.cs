// Stand-in for Google's Google.Apis.Sheets.v4 client package, which the package registry here does
// not serve. It holds only the members that GoogleSheetsDataSource calls, built on the served
// Google.Apis runtime (BaseClientService, ClientServiceRequest<T>), so that every request is a
// real HTTP call to the Sheets v4 REST API. Google's servers cannot be reached from this machine.
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Sheets.v4
{
    /// <summary>The Sheets v4 service: a read-only view of spreadsheets and their values.</summary>
    public class SheetsService : BaseClientService
    {
        public SheetsService(Initializer initializer) : base(initializer)
        {
            Spreadsheets = new SpreadsheetsResource(this);
        }

        public SpreadsheetsResource Spreadsheets { get; }

        public override string Name => "sheets";
        public override string BaseUri => "https://sheets.googleapis.com/";
        public override string BasePath => "";
        public override IList<string> Features => Array.Empty<string>();

        /// <summary>OAuth scopes the service accepts.</summary>
        public static class Scope
        {
            /// <summary>
            /// Only the read-only spreadsheets scope is defined in this stub. Google's Scope class
            /// also names the drive and read-write scopes.
            /// </summary>
            public const string SpreadsheetsReadonly = "https://www.googleapis.com/auth/spreadsheets.readonly";
        }
    }

    /// <summary>A request to one Sheets v4 path; <paramref name="path"/> names its parameters in braces.</summary>
    public abstract class SheetsRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        private readonly string _path;

        protected SheetsRequest(IClientService service, string path) : base(service)
        {
            _path = path;
            InitParameters();
        }

        public override string MethodName => "get";
        public override string RestPath => _path;
        public override string HttpMethod => "GET";

        protected void AddParameter(string name, string type) =>
            RequestParameters.Add(name, new Parameter { Name = name, ParameterType = type, IsRequired = type == "path" });
    }

    public class SpreadsheetsResource
    {
        private readonly IClientService _service;

        public SpreadsheetsResource(IClientService service)
        {
            _service = service;
            Values = new ValuesResource(service);
        }

        public ValuesResource Values { get; }

        public GetRequest Get(string spreadsheetId) => new(_service, spreadsheetId);

        /// <summary>GET v4/spreadsheets/{spreadsheetId}: the spreadsheet's properties and sheets.</summary>
        public class GetRequest : SheetsRequest<Data.Spreadsheet>
        {
            public GetRequest(IClientService service, string spreadsheetId)
                : base(service, "v4/spreadsheets/{spreadsheetId}")
            {
                SpreadsheetId = spreadsheetId;
            }

            [RequestParameter("spreadsheetId", RequestParameterType.Path)]
            public string SpreadsheetId { get; }

            [RequestParameter("includeGridData", RequestParameterType.Query)]
            public bool? IncludeGridData { get; set; }

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("spreadsheetId", "path");
                // Only includeGridData is registered as a query option. Google's GetRequest also
                // takes ranges and other options, which this stub cannot send.
                AddParameter("includeGridData", "query");
            }
        }

        public class ValuesResource
        {
            private readonly IClientService _service;

            public ValuesResource(IClientService service) => _service = service;

            public GetRequest Get(string spreadsheetId, string range) => new(_service, spreadsheetId, range);

            /// <summary>GET v4/spreadsheets/{spreadsheetId}/values/{range}: the cell values of a range.</summary>
            public class GetRequest : SheetsRequest<Data.ValueRange>
            {
                public GetRequest(IClientService service, string spreadsheetId, string range)
                    : base(service, "v4/spreadsheets/{spreadsheetId}/values/{range}")
                {
                    SpreadsheetId = spreadsheetId;
                    Range = range;
                }

                [RequestParameter("spreadsheetId", RequestParameterType.Path)]
                public string SpreadsheetId { get; }

                [RequestParameter("range", RequestParameterType.Path)]
                public string Range { get; }

                [RequestParameter("valueRenderOption", RequestParameterType.Query)]
                public ValueRenderOptionEnum? ValueRenderOption { get; set; }

                protected override void InitParameters()
                {
                    base.InitParameters();
                    AddParameter("spreadsheetId", "path");
                    AddParameter("range", "path");
                    // Only valueRenderOption is registered. Google's request also takes
                    // majorDimension and dateTimeRenderOption.
                    AddParameter("valueRenderOption", "query");
                }

                public enum ValueRenderOptionEnum
                {
                    [StringValue("FORMATTED_VALUE")] FORMATTEDVALUE,
                    [StringValue("UNFORMATTED_VALUE")] UNFORMATTEDVALUE,
                    [StringValue("FORMULA")] FORMULA
                }
            }
        }
    }
}

namespace Google.Apis.Sheets.v4.Data
{
    public class Spreadsheet
    {
        [JsonProperty("properties")] public SpreadsheetProperties? Properties { get; set; }
        /// <summary>
        /// Sheets starts as an empty list, so a response without sheets leaves it empty, whereas
        /// Google's class leaves it null. These data classes keep only a few of Google's fields,
        /// and any other JSON is dropped.
        /// </summary>
        [JsonProperty("sheets")] public IList<Sheet> Sheets { get; set; } = new List<Sheet>();
    }

    public class SpreadsheetProperties
    {
        [JsonProperty("title")] public string? Title { get; set; }
    }

    public class Sheet
    {
        [JsonProperty("properties")] public SheetProperties? Properties { get; set; }
    }

    public class SheetProperties
    {
        [JsonProperty("title")] public string? Title { get; set; }
        [JsonProperty("gridProperties")] public GridProperties? GridProperties { get; set; }
    }

    public class GridProperties
    {
        [JsonProperty("rowCount")] public int? RowCount { get; set; }
    }

    public class ValueRange
    {
        [JsonProperty("values")] public IList<IList<object>>? Values { get; set; }
    }
}
