// Microsoft.AspNet.WebApi.Client brings a System.Net.Http.HttpClientFactory of its own; the program's is meant.
global using HttpClientFactory = EvdeZa.Service.HttpClientFactory;
