// Stand-in for the Data API client of AWSSDK.RDSDataService (not served here). Each statement runs
// for real on the PostgreSQL server named by the environment variable RDSDATA_POSTGRES (an Npgsql
// connection string without Database), in the request's Database; the result comes back shaped as
// the Data API returns it. Credentials, region and ARNs are taken and not checked: the AWS sign-in
// side is not rebuilt.
using System.Globalization;
using Amazon.RDSDataService.Model;
using Amazon.Runtime;
using Npgsql;

namespace Amazon.RDSDataService
{
    public class AmazonRDSDataServiceClient : IDisposable
    {
        public AmazonRDSDataServiceClient(AWSCredentials credentials, RegionEndpoint region) { }

        public async Task<ExecuteStatementResponse> ExecuteStatementAsync(ExecuteStatementRequest request, CancellationToken cancellationToken = default)
        {
            var server = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("RDSDATA_POSTGRES")) { Database = request.Database };
            try
            {
                await using var connection = new NpgsqlConnection(server.ConnectionString);
                await connection.OpenAsync(cancellationToken);
                await using var command = new NpgsqlCommand(request.Sql, connection);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                var response = new ExecuteStatementResponse { Records = new List<List<Field>>() };
                if (request.IncludeResultMetadata == true)
                    response.ColumnMetadata = Enumerable.Range(0, reader.FieldCount).Select(i => new ColumnMetadata
                    {
                        Name = reader.GetName(i), Label = reader.GetName(i), TypeName = reader.GetDataTypeName(i)
                    }).ToList();
                while (await reader.ReadAsync(cancellationToken))
                    response.Records.Add(Enumerable.Range(0, reader.FieldCount).Select(i => ToField(reader.GetValue(i))).ToList());
                await reader.CloseAsync();
                response.NumberOfRecordsUpdated = Math.Max(reader.RecordsAffected, 0); // -1 for a SELECT
                return response;
            }
            catch (PostgresException ex) { throw new AmazonRDSDataServiceException(ex.MessageText, ex, "BadRequestException"); }
            catch (NpgsqlException ex) { throw new AmazonRDSDataServiceException(ex.Message, ex, "DatabaseUnavailableException"); }
        }

        private static Field ToField(object value) => value switch
        {
            DBNull => new Field { IsNull = true },
            bool b => new Field { BooleanValue = b },
            short or int or long => new Field { LongValue = Convert.ToInt64(value) },
            float or double => new Field { DoubleValue = Convert.ToDouble(value) },
            byte[] bytes => new Field { BlobValue = new MemoryStream(bytes) },
            Array array => new Field { ArrayValue = ToArrayValue(array) },
            _ => new Field { StringValue = ToText(value) },
        };

        // A multi-dimensional array comes back flattened.
        private static ArrayValue ToArrayValue(Array array)
        {
            var items = array.Cast<object>();
            return Type.GetTypeCode(array.GetType().GetElementType()) switch
            {
                TypeCode.Boolean => new ArrayValue { BooleanValues = items.Cast<bool>().ToList() },
                TypeCode.Int16 or TypeCode.Int32 or TypeCode.Int64 => new ArrayValue { LongValues = items.Select(Convert.ToInt64).ToList() },
                TypeCode.Single or TypeCode.Double => new ArrayValue { DoubleValues = items.Select(Convert.ToDouble).ToList() },
                _ => new ArrayValue { StringValues = items.Select(ToText).ToList() },
            };
        }

        private static string ToText(object value) => value switch
        {
            DateTime time => time.ToString("yyyy-MM-dd HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture),
            DateOnly date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            TimeOnly time => time.ToString("HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };

        /// <summary>
        /// An empty body in this stub, since each call opens and closes its own connection; the SDK
        /// client's Dispose releases the HTTP resources it holds.
        /// </summary>
        public void Dispose() { }
    }
}
