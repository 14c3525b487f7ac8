/*
 * HTTP contract in which every request kind exists in both a Task-based and a blocking form. Every
 * request takes a cookie string and returns a NetworkResponse. A shared cancellation source and a
 * timeout value are exposed beside the requests.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using ElviDor.Models;


namespace ElviDor.Interfaces
{
    public interface INetworkService
    {        
        /// <summary>
        /// The three async methods mirror Get, Post and PostMultipart below, with identical
        /// parameters and defaults.
        /// </summary>
        Task<NetworkResponse> GetAsync(string url, string cookie, string contentType, bool isBinaryResponse = false);
        Task<NetworkResponse> PostAsync(string url, string cookie, string contentType, string paramData = null, bool isBinaryResponse = false);
        Task<NetworkResponse> PostMultipartAsync(string url, string cookie, Dictionary<string, string> headers, List<MultipartFormData> multipartData, bool isBinaryResponse = false);

        NetworkResponse Get(string url, string cookie, string contentType, bool isBinaryResponse = false);
        NetworkResponse Post(string url, string cookie, string contentType, string paramData = null, bool isBinaryResponse = false);
        NetworkResponse PostMultipart(string url, string cookie, Dictionary<string, string> headers, List<MultipartFormData> multipartData, bool isBinaryResponse = false);
        
        CancellationTokenSource CancellationTokenSource { get; }
        int UserTimeOut { get; set; }
    }
}
