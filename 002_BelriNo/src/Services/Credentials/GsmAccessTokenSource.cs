/*
 * Defines an asynchronous, cancellable contract that yields an access token as a string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BelriNo.Services.Credentials
{
    public interface IGsmAccessTokenSource
    {
        Task<string> GetAccessTokenAsync(CancellationToken ct);
    }
}
