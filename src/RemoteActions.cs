using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brivaza
{
    /// <summary>What the server's console asks of this computer: the team it belongs to, support requests, chat, permanent access, updates.</summary>
    sealed class RemoteActions
    {
        readonly ServerLink _link;
        readonly Settings _settings;
        public string TeamName, CustomerOf, SupportText, TeamColor, TeamLogo, TeamPhone, TeamEmail, TeamUrl;
        public bool CanRequestSupport;
        public event Action TeamChanged, UpdateRequested;
        public event Action<bool, int, string> SupportResult;   // ok, request number, error
        public event Action<string, string> MessageFromConsole;  // from, text
        public event Action<string, string, string> InstallAccessAsked;   // token, team, by

        public RemoteActions(ServerLink link, Settings settings)
        {
            _link = link; _settings = settings;
            link.MessageReceived += OnMessage;
        }

        public void InstallAccessAnswer(bool ok, string error)
        {
            _link.Send(Json.Obj("t", "install-access-result", "ok", ok, "error", error));
        }

        void OnMessage(Dictionary<string, object> m)
        {
            switch (Json.Str(m, "t"))
            {
                case "welcome":
                case "team":
                    SetTeam(Json.Map(m, "team"));
                    break;
                case "support-result":
                    SupportResult?.Invoke(Json.Bool(m, "ok"), Json.Int(m, "number"), Json.Str(m, "error"));
                    break;
                case "message":
                    MessageFromConsole?.Invoke(Json.Str(m, "from", "Support"), Json.Str(m, "body", ""));
                    break;
                case "install-access":
                    InstallAccessAsked?.Invoke(Json.Str(m, "token"), Json.Str(m, "team"), Json.Str(m, "by"));
                    break;
                case "update-now":
                    UpdateRequested?.Invoke();
                    break;
                case "updates":
                    var op = Json.Str(m, "op");
                    var ids = Json.Strings(m, "ids");
                    // Searching and installing take minutes, so they never hold up the link's thread.
                    Task.Run(() =>
                    {
                        Dictionary<string, object> r;
                        try
                        {
                            r = op == "install"
                                ? WindowsUpdates.Install(ids, text => _link.Send(Json.Obj("t", "updates-progress", "text", text)))
                                : WindowsUpdates.List();
                        }
                        catch (Exception e)
                        {
                            Log.Info("windows updates: " + e.Message);
                            r = Json.Obj("t", "updates-result", "op", op, "error", "Windows Update is not available: " + e.Message);
                        }
                        _link.Send(r);
                    });
                    break;
            }
        }

        void SetTeam(Dictionary<string, object> team)
        {
            TeamName = Json.Str(team, "name");
            CustomerOf = Json.Bool(team, "customer") ? TeamName : null;
            SupportText = Json.Str(team, "text");
            TeamColor = Json.Str(team, "color");
            TeamLogo = Json.Str(team, "logo");
            TeamPhone = Json.Str(team, "phone");
            TeamEmail = Json.Str(team, "email");
            TeamUrl = Json.Str(team, "url");
            CanRequestSupport = Json.Bool(team, "requests");
            Brand.Remember(TeamName, TeamLogo, SupportText, TeamPhone, TeamEmail, TeamUrl);
            TeamChanged?.Invoke();
        }
    }
}
