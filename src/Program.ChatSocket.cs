/*
 * Opens the chat websocket for one account and keeps it reconnecting. Start stops and disposes any
 * earlier client, resets logging, saves the session, creates the outbox, inbox and optional
 * chatbot once, and turns the session's cookie string into a cookie container. It then opens a
 * WebsocketClient with the library's own reconnection switched off and sends each incoming message
 * to PesanMasuk. Reconnects come only from ReconnectWebsocketClient, which is started by the
 * disconnection handler or by a failed start. The shared flags IsConnected and IsRunningReconnect,
 * together with cancellationTokenSourceReconnect, make sure only one reconnect loop runs at a
 * time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Websocket.Client;
using Newtonsoft.Json;
using RabbitMQ.Client;
using System.Linq;
using Newtonsoft.Json.Linq;
using ChatSellerTokopediaCom;
using Serilog;
using Serilog.Extensions.Logging;
using Microsoft.Extensions.Logging;
using ChatManagerShared;
using ChatManagerShared.Models.WebsocketAgent;

namespace ChatSellerTokopediaCom
{
	public partial class Program
	{
		public static async Task Start()
		{
			// Step counts the stages passed so the catch-all log shows where Start failed; for
			// example, a session that fails to deserialize logs "Start step 1".
			int step = 0;

			try
			{
				// Start can run again on a live process, so the old client is stopped and disposed
				// first, each in its own try so one failure does not skip the rest.
				if (client != null)
				{
					// stop client webSocket
					try
					{
						if (client.IsRunning)
						{
							await client.StopOrFail(WebSocketCloseStatus.NormalClosure, "Stopping");
						}
					}
					catch (Exception) { }

					// dispose client websocket
					try
					{
						client.Dispose();
					}
					catch (Exception) { }

					client = null;
				}

				Log.Logger = ChatM.GetSerilogsAgent("TokopediaCom", Account.Name);

				step++;
				ILoggerFactory factory = new SerilogLoggerFactory(Log.Logger);

				var session = JsonConvert.DeserializeObject<TokopediaSession>(Session.data);

				// save session to json file
				try{
					// A failure to write the session file is only logged, and startup goes on.
					File.WriteAllText($"{ChatM.PathSessions}ChatSellerTokopediaCom-{Account.Id}.json", JsonConvert.SerializeObject(Session));
				}catch(Exception ex0){
					Log.Error("Error save session to json file, {0}", ex0.Message);
				}

				// The outbox and inbox are kept across restarts, so their delegates are bound only
				// on the first call.
				if (Outbox == null)
				{
					Outbox = new(Account, Session.IntervalMin, Session.IntervalMax);
					Outbox.sendMessageText = SendMessageText;
					Outbox.sendMessageImage = SendMessageImage;
					Outbox.rabbitAccount = RabbitAccount;
				}

				if (Inbox == null)
				{
					Inbox = new(Account);
					Inbox.sendMessage = sendMessage;
					Inbox.rabbitAccountBOT = RabbitAccountBOT;
				}

				step++;
                Log.Debug("|=======================|");
                Log.Debug("|   CHAT Tokopedia.Com  |");
                Log.Debug("|=======================|");

				if (Account.BotActive == 1)
				{
					// The bot is built only once; if its init reports an error, that is logged,
					// but ActiveBot and Inbox.botProcess are still set.
					if (ActiveBot == null)
					{
						Log.Debug("Init bot...");
						Bot = new Chatbot(Account.BotName, Account.BotEngine, Account.BotEndpoint, Account.BotChannel, Account.BotUsername, Account.BotPassword, Account.BotOptions, Account.Channel);
						var InitBot = await Bot.BotInit();
						ActiveBot = Bot;
						Inbox.botProcess = ActiveBot.BotProcess;
						if (InitBot.IsError) Log.Error("{0}", InitBot.ErrMsg); else Log.Debug("{0}", InitBot.Output);
					}
				}

				step++;
				var logger = factory.CreateLogger<WebsocketClient>();

				currentUserId = $"{session.UserId}";
				Cookie = new CookieContainer();

				// Each ';'-separated "name=value" pair becomes a cookie, and entries with an empty
				// name are skipped. The value is everything after the first '=', so " a=b=c" gives
				// name a and value b=c. Names in the list get the seller subdomain; all others get
				// the parent domain.
				session.Cookie.Split(";").ToList().ForEach(co =>
				{
					string[] sellerCookieNames = new[] { "G_ENABLED_IDPS", "_ga", "tuid", "OptanonAlertBoxClosed", "_gid", "OptanonConsent" };
					var detailcook = co.Split("=");
					var SetCookie = new Cookie();
					string key = detailcook[0].Trim();
					if (key != "")
					{
						SetCookie.Path = "/";
						SetCookie.Name = key;
						SetCookie.Value = co.TrimStart().Substring(key.Length + 1);
						if (sellerCookieNames.Contains(SetCookie.Name))
						{
							SetCookie.Domain = ".seller.tokopedia.com";
						}
						else
						{
							SetCookie.Domain = ".tokopedia.com";
						}

						Cookie.Add(SetCookie);
					}
				});

				// The client calls this for every connection attempt, so each start, reconnects
				// included, sends the same cookies, the 5-second keep-alive and the fixed Host and
				// Origin headers.
				Func<ClientWebSocket> clientFactory = () =>
				{
					var ws = new ClientWebSocket
					{
						Options =
						{
							KeepAliveInterval = TimeSpan.FromSeconds(5),
							Cookies = Cookie
						}
					};

					ws.Options.SetRequestHeader("Host", "chat.tokopedia.com");
					ws.Options.SetRequestHeader("Origin", "https://seller.tokopedia.com");

					return ws;
				};

				step++;
				var url = new Uri(WsUrl);

				step++;
				client = new WebsocketClient(url, logger, clientFactory)
				{
					Name = Account.Name,
					IsReconnectionEnabled = false,
					ReconnectTimeout = null,
					LostReconnectTimeout = null,
					ErrorReconnectTimeout = null
				};

				step++;
				// This fires on every successful start, including those made by the reconnect
				// loop. Clearing IsRunningReconnect makes that loop leave at its next check
				// without reporting expiry.
				client.ReconnectionHappened.Subscribe(info =>
				{
					IsExpired = false;
					SendChangeStatus(new ChatM.ObsalinAgent { IsReady = true, IsExpired = false });

					IsConnected = true;
					IsRunningReconnect = false;
					Log.Information($"\u001B[92mConnected to Socket \u001B[97m");
				});

				step++;
				// Every disconnect reports expiry to the manager. A reconnect loop starts only
				// when the user did not cause the disconnect and the socket was marked connected,
				// so repeated events add no more loops.
				client.DisconnectionHappened.Subscribe(info =>
				{
					IsExpired = true;
					SendChangeStatus(new ChatM.ObsalinAgent { IsReady = true, IsExpired = true });
					Log.Warning("\u001B[91mSocket Disconnected,\u001B[97m type: {type} {1}", info.Type, info.Exception?.Message);

					if (info.Type != DisconnectionType.ByUser)
					{
						if (IsConnected)
						{
							IsConnected = false;
							StopReconnectWebsocketClient();
							cancellationTokenSourceReconnect = new CancellationTokenSource();
							ReconnectWebsocketClient(cancellationTokenSourceReconnect.Token);
						}
					}

				});

				step++;
				client.MessageReceived.Subscribe(msg =>
				{
					PesanMasuk(msg);
				});

				step++;
				try
				{
					await client.StartOrFail();
				}
				catch (Exception ex0)
				{
					SendChangeStatus(new ChatM.ObsalinAgent { IsReady = true, IsExpired = true });

					// A failed start triggers a reconnect here unless the disconnection handler
					// has already started one.
					if (IsConnected || !IsRunningReconnect)
					{
						IsConnected = false;
						Log.Error("Cant Start Websocket {0}", ex0.Message);

						// Any running loop is cancelled before a new one starts with a fresh
						// token.
						StopReconnectWebsocketClient();
						cancellationTokenSourceReconnect = new CancellationTokenSource();
						ReconnectWebsocketClient(cancellationTokenSourceReconnect.Token);
					}
				}

				step++;
				step++;
				// After startup, Start waits up to 10 seconds on ExitEvent before it returns.
				ExitEvent.WaitOne(10000);
			}
			catch (Exception ex)
			{
				Log.Error($"Start step {step}: {ex.Message}");
				return;
			}


		}

		#region OTHER_METHODS
		/// <summary>
		/// Cancels a running reconnect loop, if there is one.
		/// </summary>
		public static void StopReconnectWebsocketClient()
		{
			if (IsRunningReconnect)
			{
				// Cancelling interrupts the loop's Task.Delay with OperationCanceledException,
				// which the loop catches without logging.
				cancellationTokenSourceReconnect.Cancel();
				IsRunningReconnect = false;
			}
		}

		/// <summary>
		/// Starts the chat socket again up to MaxReconnected times, TimeReconnected seconds apart. A
		/// start that succeeds ends the loop through ReconnectionHappened; when the tries run out the
		/// manager is told that the session has expired.
		/// </summary>
		public static async void ReconnectWebsocketClient(CancellationToken token)
		{
			int Step = 0;
			try
			{
				IsRunningReconnect = true;
				CountReconnected = 0;
				// The loop ends on a successful reconnect, on cancellation, or after
				// MaxReconnected tries. With 3 tries and TimeReconnected at 10, tries come after
				// about 10, 20 and 30 seconds plus their start times.
				while (IsRunningReconnect && CountReconnected < MaxReconnected)
				{
					Step = 1;
					await Task.Delay(TimeSpan.FromSeconds(TimeReconnected), token);
					CountReconnected++;
					Log.Information($"Reconnecting {CountReconnected}/{MaxReconnected}...");
					Step = 2;
					try
					{
						// A start that failed leaves the client started, so it is stopped before the next one.
						if (client.IsStarted)
							await client.Stop(WebSocketCloseStatus.NormalClosure, "Reconnecting");
						await client.StartOrFail();
					}
					catch (Exception ex0)
					{
						Log.Warning("Reconnect {0} failed: {1}", CountReconnected, ex0.Message);
					}
				}

				Step = 3;
				// If the flag is still set, no try succeeded and no one cancelled, so the agent
				// channel is sent a SessionExpired command for this account.
				if (IsRunningReconnect)
				{
					IsRunningReconnect = false;
					Log.Error("Reconnect failed {0} times, session expired", CountReconnected);
					clientAgent.Send(JsonConvert.SerializeObject(new MessageAgent { accountId = Account.Id, cmd = "SessionExpired" }));
				}
			}
			catch (OperationCanceledException) { }
			catch (Exception ex)
			{
				Log.Error($"ReconnectWebsocketClient step {Step}: {ex.Message}");
			}
		}

		#endregion

	}
}
