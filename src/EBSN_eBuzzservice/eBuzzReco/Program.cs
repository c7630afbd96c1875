/*
 * Runs recommendation messages from the console. It loads the master data and the channels, then,
 * for each input line, builds a Message, passes it to a fresh RecoMessage and prints the result.
 * Loading must come first because processing reads those caches.
 */
#region Using Directives

using System;
using System.Messaging;

using eBuzz.BaseClassesNStructs;
using eBuzz.Common;
using eBuzz.Messages;

#endregion

namespace eBuzz
{
    // The start: standard input stands in for the MSMQ queue, a line a message, LABEL<TAB>BODY.
    public static class Program
    {
        #region Public Methods

        public static void Main()
        {
            GenericConfigManager.LoadMasterData();
            ChannelManager.LoadChannelInfo();

            string strLine;
            while ((strLine = Console.ReadLine()) != null)
            {
                string[] arrParts = strLine.Split(new char[] { '\t' }, 2);
                // A line without a tab gets an empty body and the whole line as its label, which
                // becomes the message category code.
                Message oMessage = new Message(arrParts.Length > 1 ? arrParts[1] : string.Empty);
                oMessage.Label = arrParts[0];

                // A fresh handler for each line, since the handler keeps a message's state in its
                // instance fields.
                RecoMessage oRecoMessage = new RecoMessage();
                eBuzzMessage oResult = oRecoMessage.ProcessMessage(oMessage);
                if (!oRecoMessage.IsValidMessage)
                {
                    Console.WriteLine("rejected");
                    continue;
                }
                PrintMessage("message", oResult);
                if (oResult.ChildMessage != null)
                {
                    PrintMessage("child", oResult.ChildMessage);
                }
            }
        }

        #endregion

        #region Private Methods

        private static void PrintMessage(string strKind, eBuzzMessage oMessage)
        {
            // Prints, for example, "child: channels 1,2 | subject Recommendation | users 3 |
            // text"; users shows 0 when SubscribedUsers is null.
            Console.WriteLine(strKind + ": channels " + string.Join(",", oMessage.PreferredChannelIds) + " | subject " + oMessage.Subject
                + " | users " + (oMessage.SubscribedUsers == null ? 0 : oMessage.SubscribedUsers.Length) + " | " + oMessage.MessageContent);
        }

        #endregion
    }
}
