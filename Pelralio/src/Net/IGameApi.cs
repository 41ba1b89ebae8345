/*
 * Typed server calls by path: GET, POST with an optional idempotency key, and PUT.
 */
using System.Threading.Tasks;

namespace Pelralio.Net {
    public interface IGameApi {
        Task<T> Get<T>(string path);
        Task<T> Post<T>(string path, object body = null, string idempotencyKey = null);
        Task<T> Put<T>(string path, object body = null);
    }
}
