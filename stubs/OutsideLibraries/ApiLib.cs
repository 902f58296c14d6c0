// Stand-in for the client of the maker's account (sign-in) server, ApiLib and MultyDomenHttpClient.
// That server is not rebuilt: these only keep what they are given, and nothing calls the server.
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;

namespace MultyDomenHttpClient
{
    public class HttpClient
    {
        public HttpClient(List<string> endpoints, Action<Exception> log) : this(endpoints, null, log)
        {
        }

        public HttpClient(List<string> endpoints, AuthenticationHeaderValue authorization, Action<Exception> log)
        {
            Endpoints = endpoints;
            Authorization = authorization;
            Log = log;
        }

        public List<string> Endpoints { get; }
        public AuthenticationHeaderValue Authorization { get; }
        public Action<Exception> Log { get; }
    }
}

namespace ApiLib
{
    public class ApiClient
    {
        public ApiClient(MultyDomenHttpClient.HttpClient httpClient)
        {
            HttpClient = httpClient;
        }

        public MultyDomenHttpClient.HttpClient HttpClient { get; }
    }
}
