// Stand-in for the request, response and value types of AWSSDK.RDSDataService (not served here):
// only the members that RdsDataStudio.Core uses.
using System.Net;
using Amazon.Runtime;

namespace Amazon.RDSDataService
{
    public class AmazonRDSDataServiceException : AmazonServiceException
    {
        /// <summary>
        /// Every error here is a sender error with HTTP status 400, whatever its code; the SDK
        /// takes the error type and status from the service's response.
        /// </summary>
        public AmazonRDSDataServiceException(string message, Exception innerException, string errorCode)
            : base(message, innerException, ErrorType.Sender, errorCode, null, HttpStatusCode.BadRequest) { }
    }
}

namespace Amazon.RDSDataService.Model
{
    public class ExecuteStatementRequest
    {
        public string Database { get; set; }
        public bool? IncludeResultMetadata { get; set; }
        public string ResourceArn { get; set; }
        public string SecretArn { get; set; }
        public string Sql { get; set; }
    }

    public class ExecuteStatementResponse
    {
        public List<ColumnMetadata> ColumnMetadata { get; set; }
        public List<List<Field>> Records { get; set; }
        public long? NumberOfRecordsUpdated { get; set; }
    }

    public class ColumnMetadata
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string TypeName { get; set; }
    }

    public class Field
    {
        public bool? IsNull { get; set; }
        public bool? BooleanValue { get; set; }
        public long? LongValue { get; set; }
        public double? DoubleValue { get; set; }
        public string StringValue { get; set; }
        public MemoryStream BlobValue { get; set; }
        public ArrayValue ArrayValue { get; set; }
    }

    public class ArrayValue
    {
        public List<bool> BooleanValues { get; set; }
        public List<long> LongValues { get; set; }
        public List<double> DoubleValues { get; set; }
        public List<string> StringValues { get; set; }
        public List<ArrayValue> ArrayValues { get; set; }
    }
}
