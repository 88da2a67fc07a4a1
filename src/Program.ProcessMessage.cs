/*
 * Delivers one queued chat request to a Tokopedia conversation, choosing the path by msg.Source.
 * It first resolves a conversation id, either taken directly from CvrId or looked up from ToId,
 * and reports a failure when no id is found. Campaign messages are queued through Outbox.
 * BotpressCloud webhooks are turned into text or image sends according to the bot reply type. Any
 * other source sends the result body and then each attachment. The Step counter is shared across
 * the method so the single catch block can log how far processing got.
 */
using System;

using RabbitMQ.Client;
using Newtonsoft.Json;
using RabbitMQ.Client.Events;
using ChatManagerShared;
using Newtonsoft.Json.Linq;
using ObsalinWebsocketThings.Tokopedia;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ChatSellerTokopediaCom
{
    public partial class Program
    {
        #region Process Message
        public static async Task ProcessMessage(RabbitMsg msg)
        {
            // Step records progress for the catch log: a bad Attachment JSON, for example, is
            // logged as "ProcessMessage step 7".
            int Step = 0;
            try
            {
                Step = 3;
                Campaign campaign = msg.Data;
                CampaignResult campaignResult = msg.Detail;
                CampaignContact contact = msg.Contact;

                Step = 5;
                // Bot replies carry the conversation id in ToId, so copying it into CvrId makes
                // them take the direct branch below without a lookup.
                if (msg.Source == "BotpressCloud")
                {
                    msg.CvrId = msg.ToId;
                }

                List<string> Messages = new List<string>() { campaignResult.Body };
                List<ObsalinFile> LstFiles = new List<ObsalinFile>();
                bool IsSendAble = false;
                IdNama objKontak = new IdNama("", "");
                // A non-empty CvrId is used as is; only when it is missing is ToId resolved
                // through a lookup.
                if (msg.CvrId != null && msg.CvrId != "")
                {
                    objKontak = new IdNama(msg.CvrId, msg.ToName);
                    IsSendAble = true;
                }
                //Cek toid/toname -> cari CvrId
                else if (msg.ToId != null)
                {
                    // ToId is tried first as a user id and then as a shop id. A non-numeric ToId
                    // makes long.Parse throw, which ends in the catch with step 5 logged.
                    string cvrId = await GetConversationIdAsync(long.Parse(msg.ToId), 0); //User Id
                    if (cvrId == null)
                        cvrId = await GetConversationIdAsync(0, long.Parse(msg.ToId)); //Shop Id

                    if (cvrId != null)
                    {
                        objKontak = new IdNama(cvrId, msg.ToName);
                        IsSendAble = true;
                    }
                    else
                        IsSendAble = false;
                }
                else
                {
                    // With neither CvrId nor ToId there is nothing to address, so the method
                    // returns without sending or reporting a failure.
                    return;
                }

                // Kontak and Messages are single-item lists used only by the Outbox call for
                // campaigns.
                List<IdNama> Kontak = new List<IdNama>() { objKontak };

                if (IsSendAble)
                {
                    Step = 6;

                    List<string> oriName = new List<string>();
                    // Attachment holds a JSON array of UploadFile; each entry becomes a public
                    // URL, e.g. a BaseUrl ending in a slash plus "file/a.jpg".
                    if (!string.IsNullOrEmpty(campaign.Attachment))
                    {
                        Step = 7;
                        UploadFile[] LstUpload = JsonConvert.DeserializeObject<UploadFile[]>(campaign.Attachment);
                        foreach (var upload in LstUpload)
                        {
                            LstFiles.Add(new ObsalinFile()
                            {
                                Filename = ChatM.Cfg.BaseUrl + "file/" + upload.Filename,
                                Caption = ""
                            });
                            oriName.Add(upload.OriginalName != null || upload.OriginalName != "" ? "[-|<=Tokopedia=>|-]" : "[-|<=Tokopedia=>|-]");
                        }
                    }

                    Step = 8;
                    // Campaign messages are not sent here but queued with their text, files and
                    // campaign ids, keyed by ToId parsed as a number.
                    if (msg.Source == "Campaign")
                        Outbox.AddMessage(Kontak, Messages, LstFiles, false, long.Parse(msg.ToId), campaign.Id, campaignResult.Id, campaignResult.ProcessBy);
                    else if (msg.Source == "BotpressCloud")
                    {
                        // For bot replies the message body is itself the webhook JSON; payload is
                        // dynamic, so each member below is resolved only at runtime.
                        var resBot = JsonConvert.DeserializeObject<ChatM.BotCloudWebhook>(msg.Data.Body);
                        if (resBot != null)
                        {
                            dynamic payload = resBot.payload;
                            if (payload is not null)
                            {
                                // The account whose Id equals ProcessBy supplies the BotName that
                                // prefixes every text reply, e.g. "Bot: hello".
                                var akunBot = ChatM.Accounts.Where(x => x.Id == campaignResult.ProcessBy).FirstOrDefault();

                                switch (resBot.type)
                                {
                                    // Text-style sends pass 0 for both campaign ids, while image
                                    // sends pass campaign.Id; a null Note is sent as "0" and
                                    // DataLookupBy "1" becomes true.
                                    case "text":

                                        if (payload.text != null)
                                        {
                                            SendMessageText(long.Parse(objKontak.Id), $"{akunBot.BotName}: " + payload.text.ToString(), 0, 0, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, 0, msg.Data.Name, msg.ToId, msg.Data.Tags, msg.Data.DataLookupBy == "1" ? true : false);
                                        }
                                        break;

                                    case "image":

                                        if (payload.imageUrl != null)
                                        {
                                            SendMessageImage(long.Parse(objKontak.Id), payload.imageUrl.ToString(), "", campaign.Id, campaignResult.Id, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, campaign.Id);
                                        }
                                        break;

                                    // Audio, video and file replies are not uploaded as media;
                                    // their URL is sent as text under a label line.
                                    case "audio":

                                        if (payload.audioUrl != null)
                                        {
                                            SendMessageText(long.Parse(objKontak.Id), $"{akunBot.BotName}: Audio \n" + payload.audioUrl.ToString(), 0, 0, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, 0, msg.Data.Name, msg.ToId, msg.Data.Tags, msg.Data.DataLookupBy == "1" ? true : false);
                                        }
                                        break;

                                    case "video":

                                        if (payload.videoUrl != null)
                                        {
                                            SendMessageText(long.Parse(objKontak.Id), $"{akunBot.BotName}: Video \n" + payload.videoUrl.ToString(), 0, 0, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, 0, msg.Data.Name, msg.ToId, msg.Data.Tags, msg.Data.DataLookupBy == "1" ? true : false);
                                        }
                                        break;

                                    case "file":

                                        // The title must be present for the send to happen, but
                                        // only the URL appears in the text.
                                        if (payload.fileUrl != null && payload.title != null)
                                        {
                                            SendMessageText(long.Parse(objKontak.Id), $"{akunBot.BotName}: File \n" + payload.fileUrl.ToString(), 0, 0, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, 0, msg.Data.Name, msg.ToId, msg.Data.Tags, msg.Data.DataLookupBy == "1" ? true : false);
                                        }
                                        break;

                                    case "carousel":

                                        if (payload.items != null)
                                        {
                                            string CarouselStr = "";
                                            // Each item adds a block of title, subtitle and image
                                            // URL, with a blank line between blocks: two items
                                            // give "- T1\nS1\nI1\n\n- T2\nS2\nI2\n".
                                            foreach (var item in payload.items)
                                            {
                                                string DetailCarouselStr = "- " + item.title.ToString() + "\n" + item.subtitle.ToString() + "\n" + item.imageUrl.ToString() + "\n";
                                                CarouselStr += CarouselStr == "" ? DetailCarouselStr : $"\n{DetailCarouselStr}";
                                            }

                                            // An empty items list leaves CarouselStr empty, so
                                            // nothing is sent.
                                            if (CarouselStr != "")
                                                SendMessageText(long.Parse(objKontak.Id), $"{akunBot.BotName}: \n" + CarouselStr, 0, 0, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, 0, msg.Data.Name, msg.ToId, msg.Data.Tags, msg.Data.DataLookupBy == "1" ? true : false);
                                        }
                                        break;

                                    // A card is sent only as its image; other card fields are not
                                    // used.
                                    case "card":

                                        if (payload.imageUrl != null)
                                        {
                                            SendMessageImage(long.Parse(objKontak.Id), payload.imageUrl.ToString(), "", campaign.Id, campaignResult.Id, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, campaign.Id);
                                        }
                                        break;

                                    case "location":

                                        // The address is required to be present, but only latitude
                                        // and longitude go into the map link, e.g. -6.2 and 106.8
                                        // give "q=-6.2,106.8&z=20".
                                        if (payload.address != null && payload.latitude != null && payload.longitude != null)
                                        {
                                            string cLoc = "https://maps.google.com/maps?q={0},{1}&z=20";
                                            string loc = string.Format(cLoc, payload.latitude.ToString(), payload.longitude.ToString());

                                            SendMessageText(long.Parse(objKontak.Id), $"{akunBot.BotName}: " + loc, 0, 0, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, 0, msg.Data.Name, msg.ToId, msg.Data.Tags, msg.Data.DataLookupBy == "1" ? true : false);
                                        }
                                        break;

                                    case "choice":

                                        if (payload.options != null)
                                        {
                                            string ChoiceStr = "";
                                            foreach (var item in payload.options)
                                            {
                                                // Each option becomes a label line plus an indented
                                                // instruction to type its value, e.g. label "Yes"
                                                // and value "1" give "- Yes" then "    ketik \"1\"".
                                                string DetailChoiceStr = "- " + item.label.ToString() + "\n" + $"    ketik \"{item.value.ToString()}\"";
                                                ChoiceStr += ChoiceStr == "" ? DetailChoiceStr : $"\n{DetailChoiceStr}";
                                            }

                                            // The prompt text comes before the option list, so
                                            // payload.text must be present as well as options.
                                            if (ChoiceStr != "")
                                                SendMessageText(long.Parse(objKontak.Id), akunBot.BotName + ": " + payload.text.ToString() + "\n" + ChoiceStr, 0, 0, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, 0, msg.Data.Name, msg.ToId, msg.Data.Tags, msg.Data.DataLookupBy == "1" ? true : false);
                                        }
                                        break;

                                    // Dropdowns are rendered exactly like choices, as a
                                    // typed-reply list.
                                    case "dropdown":

                                        if (payload.options != null)
                                        {
                                            string ChoiceStr = "";
                                            foreach (var item in payload.options)
                                            {
                                                string DetailChoiceStr = "- " + item.label.ToString() + "\n" + $"    ketik \"{item.value.ToString()}\"";
                                                ChoiceStr += ChoiceStr == "" ? DetailChoiceStr : $"\n{DetailChoiceStr}";
                                            }

                                            if (ChoiceStr != "")
                                                SendMessageText(long.Parse(objKontak.Id), $"{akunBot.BotName}: " + payload.text.ToString() + "\n" + ChoiceStr, 0, 0, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, 0, msg.Data.Name, msg.ToId, msg.Data.Tags, msg.Data.DataLookupBy == "1" ? true : false);
                                        }
                                        break;

                                    default:
                                        // Unknown reply types are only logged; nothing is sent to
                                        // the conversation.
                                        Serilog.Log.Warning("ProcessMessage -> BotpressCloud -> " + resBot.type + " not found in case");
                                        break;
                                }

                            }
                        }
                    }
                    else
                    {
                        if (oriName.Count > 0)
                        {
                            oriName.Remove(oriName.FirstOrDefault());
                        }

                        // For the remaining sources the body goes first as text, then the
                        // attachments.
                        if (campaignResult.Body != "")
                        {
                            SendMessageText(long.Parse(objKontak.Id), campaignResult.Body, campaign.Id, campaignResult.Id, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, campaign.Id, msg.Data.Name, msg.ToId, msg.Data.Tags, msg.Data.DataLookupBy == "1" ? true : false);
                        }
                        // With Body cleared, the check below depends only on whether any
                        // attachments were built.
                        campaignResult.Body = "";
                        if (LstFiles.Count() > 0 && campaignResult.Body == "")
                        {
                            Step = 13;
                            // Each attachment URL is passed to SendMessageImage in list order,
                            // with the same campaign ids and note as the text.
                            foreach (var file in LstFiles)
                            {
                                Step = 16;
                                SendMessageImage(long.Parse(objKontak.Id), file.Filename, "", campaign.Id, campaignResult.Id, campaignResult.ProcessBy, msg.Detail.Note == null ? "0" : msg.Detail.Note, campaign.Id);
                            }
                        }
                    }
                }
                else
                {
                    // When no conversation id was found, campaigns are reported to the API as
                    // "Failed". Other sources go through RabbitAccountFailed with the original
                    // body so the failure is recorded with its content.
                    if (msg.Source == "Campaign")
                    {
                        await new ChatManagerShared.Api().ReportBroadcastCampaign(campaign.Id, campaignResult.Id, campaignResult.ProcessBy, "Failed", "User Id or Shop Id not valid");
                    }
                    else
                    {
                        await RabbitAccountFailed(msg.ToId, msg.CvrId, campaignResult.Body, campaignResult.ProcessBy, true, campaign.Id, "User Id or Shop Id not valid");
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the step and exception message are logged, and the exception is not
                // rethrown, so the caller sees the task complete normally.
                Serilog.Log.Error($"ProcessMessage step {Step}: {ex.Message}");
            }
        }
        #endregion
    }
}
