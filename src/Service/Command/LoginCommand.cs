/*
 * Sends a token login request to the server at the given base URL and reports success back through
 * SendResult. It saves the base URL to settings and adds the auth key as an "auth-Key" default
 * header. It then posts to the LoginByToken endpoint and checks the ApiResult. The first
 * successful login of a session also shows a "connected" notification.
 */
using EvdeZa.Util;
using EvdeZa.View;
using System;
using System.Net;
using System.Net.Http;

namespace EvdeZa.Service.Command
{
    public class LoginCommand : BaseCommand
    {
        public string BaseUrl { get; set; }
        public string AuthKey { get; set; }
    }

    public class LoginCommandHandler : BaseCommandHandler, ICommandHandler<LoginCommand>
    {
        public void ExecuteCommand(LoginCommand cmdArgs)
        {
            UtilHelper.RunTaskAsync(async () =>
            {
                var httpClient = HttpClientFactory.Instance.GetHttpClient(Session.ID, null, cmdArgs.BaseUrl);
                // The base URL is saved before the request is sent, so it stays in the settings
                // even when the login fails.
                Settings.Current.BaseUrl = cmdArgs.BaseUrl;
                Settings.Save(Settings.Current);
                httpClient.DefaultRequestHeaders.Add("auth-Key", cmdArgs.AuthKey);
                Logger.DebugFormat("开始登录...");
                try
                {
                    // Checked before the request, so it still reflects whether the session had
                    // logged in before this attempt.
                    bool firstLogin = !HttpClientFactory.Instance.HasLogin(Session.ID);
                    Logger.DebugFormat(
                        $"Session Id:{Session.ID},First Login:{firstLogin}...");
                    using (var response = await httpClient.PostAsync("/Sys/Default/LoginByToken", null))
                    {
                        response.EnsureSuccessStatusCode();
                        if (response.StatusCode == HttpStatusCode.Found)
                        {
                            throw new Rundong.Infrastructure.AppInfoException("登陆失败，可能Web版已退出系统！");
                        }
                        var responseResult = Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResult>(await response.Content.ReadAsStringAsync());
                        if (!responseResult.Success)
                        {
                            throw new Rundong.Infrastructure.AppInfoException(responseResult.ErrorMessage);
                        }
                        if (firstLogin)
                        {
                            UtilHelper.RunOnGui(() =>
                            {
                                return new Notification("客户端已连接.", null, 2, AnimationMethod.Slide, AnimationDirection.Up);
                            });
                        }
                       
                        SendResult(new ApiResult { Success = true });
                    }

                }
                catch(Exception ex)
                {
                    // Every failure releases the session's HTTP client. A JSON parse error is then
                    // swallowed, so no result is sent, while any other exception is thrown again
                    // out of the task.
                    HttpClientFactory.Instance.ReleaseHttpClient(Session);
                    if(!(ex is Newtonsoft.Json.JsonReaderException))
                    {
                        throw ex;
                    }
                }
            });
        }
    }
}
