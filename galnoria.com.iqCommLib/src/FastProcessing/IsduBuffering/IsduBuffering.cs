/*
 * Sends a list of ISDU requests through the master's buffering channel and collects the replies,
 * which may arrive with later commands. The first loop sends one request per command. While a
 * request is outstanding, it is held in activeRequestedIsdus under its 7-bit transaction ID. Each
 * command's reply can carry finished ISDUs for any outstanding request; these move into a sorted
 * dictionary, so the returned list is ordered by key. Once every request has been accepted or
 * rejected, the method polls with check-result requests until nothing is outstanding. If that
 * takes more than 5 seconds, it throws TimeoutException.
 */
using galnoria.com.IQCommLib;
using galnoria.com.iqCommLib.DataTypes;
using galnoria.com.iqCommLib.iolWrapper;
using galnoria.com.iqCommLib.Isdu;
using galnoria.com.iqCommLib.iolWrapper.IOLComm;
using galnoria.com.iqCommLib.Utils;
using galnoria.com.iqCommLib.Utils.UsbHidTransport;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace galnoria.com.iqCommLib.FastProcessing.IsduBuffering
{
    public static class IsduBuffering
    {

        static public List<(RequestObject, ResponseObject)> Execute(ILogger logger, IProtocolCommunicator protocolCommunicator, List<IsduObject> isdus)
        {
            int isduIndex = 0;
            Dictionary<byte, (uint, RequestObject)> activeRequestedIsdus = [];
            SortedDictionary<uint, (RequestObject, ResponseObject)> responseIsdusList = [];
            // Progress is an integer percentage of finished ISDUs. An empty list divides by zero
            // here and throws.
            int percentageProcessed = 100 * responseIsdusList.Count() / isdus.Count;

            // The minimum cycle time is in microseconds, and it sets the wait when a buffer is
            // full: minCycTime / 1000 ms. For example, 2300 µs gives 2 ms, and anything under 1000
            // µs gives no wait.
            uint minCycTime = protocolCommunicator.ReadMinCycleTime();
            logger?.LogInformation($"Min cycle time: {minCycTime} us");

            logger?.LogInformation($"{percentageProcessed} %");


            while (isduIndex < isdus.Count)
            {
                // The transaction ID is the low 7 bits of the list position, so IDs repeat every
                // 128 requests; for example, position 130 uses ID 2. If the earlier request with
                // that ID is still outstanding, the Add in the success case throws.
                logger?.LogDebug($"Queue new ISDU: TransactionID: {isduIndex & 0x7F} Index: {isdus[isduIndex].Index}, Sunindex: {isdus[isduIndex].Subindex}");

                // A new request is built on every pass, because when a buffer is full the loop
                // retries the same position.
                RequestObject request = new RequestObject((uint)isduIndex, isdus[isduIndex]);

                logger?.LogTrace($"Request Value: {string.Join(":", RequestCreator.ToArray([request]).ToList())}");
                byte[] responseData = protocolCommunicator.SendRecvCommand(
                    IQCommChannel.IQCOMM_CHANNEL_MASTER_ISDU_BUF,
                    IQCommand.IQCOMM_PDOUT_WR,
                    RequestCreator.ToArray([request]).ToList()).ToArray();

                logger?.LogTrace("Response Value: " + string.Join(":", responseData));

                IsduBufferingResponse isduBufferingResponse = new IsduBufferingResponse(responseData);
                // Result 0 means the request was accepted and is now outstanding. Results 1 and 2
                // mean a full buffer, so the loop waits and resends the same position. Any other
                // code is stored at once as a failed response, and the loop moves on.
                switch (isduBufferingResponse.RequestResult)
                {
                    case 0x00:
                        logger?.LogDebug("RequestResult: Successfull");

                        activeRequestedIsdus.Add((byte)(isduIndex & 0x7F), ((uint)isduIndex, request));
                        isduIndex++;
                        break;
                    case 0x01:
                        logger?.LogWarning("RequestResult: Input Buffer is full");
                        Thread.Sleep((int)(minCycTime / 1000));
                        break;
                    case 0x02:
                        logger?.LogWarning("RequestResult: Output Buffer is full");
                        Thread.Sleep((int)(minCycTime / 1000));
                        break;
                    default:
                        logger?.LogError($"RequestResult: Errror: {isduBufferingResponse.RequestResult}");
                        ResponseObject response = new ResponseObject((byte)(isduIndex & 0x7F), isduBufferingResponse.RequestResult);
                        responseIsdusList.Add((uint)isduIndex, (request, response));
                        isduIndex++;
                        break;
                }

                // Replies are matched to their requests by the 7-bit transaction ID. A reply whose
                // ID is not outstanding makes the dictionary lookup throw KeyNotFoundException.
                foreach (ResponseObject response in isduBufferingResponse.Isdus)
                {
                    RequestObject responseRequest = activeRequestedIsdus[(byte)(response.TransactionId & 0x7F)].Item2;
                    logger?.LogDebug($"Response ISDU: TransactionID: {responseRequest.TransactionId}, Index: {responseRequest.Index}, Sunindex: {responseRequest.Subindex}");
                    if (response.Data != null)
                    {
                        logger?.LogDebug($"Value: " + string.Join(":", response.Data));
                    }
                    else
                    {
                        logger?.LogDebug("OK");
                    }
                    // The result is keyed by the request's UniqueId. Adding a key that is already
                    // present throws.
                    responseIsdusList.Add(responseRequest.UniqueId, (responseRequest, response));
                    activeRequestedIsdus.Remove((byte)(response.TransactionId & 0x7F));
                }

                // Progress is logged only when the integer percentage changes; for example, 7 of
                // 30 finished gives 23 %.
                if (percentageProcessed != 100 * responseIsdusList.Count() / isdus.Count)
                {
                    percentageProcessed = 100 * responseIsdusList.Count() / isdus.Count;
                    logger?.LogInformation($"{percentageProcessed} %");
                }

            }

            {
                RequestObject checkResultRequestObject = RequestObject.CheckResult();
                // SpinUntil runs the predicate over and over until it returns true or 5 seconds
                // pass. Each run sends one check-result request, even if nothing is outstanding,
                // and stores any replies it receives.
                bool success = SpinWait.SpinUntil(() =>
                {
                    logger?.LogDebug("Check response");
                    byte[] responseData = protocolCommunicator.SendRecvCommand(IQCommChannel.IQCOMM_CHANNEL_MASTER_ISDU_BUF, IQCommand.IQCOMM_PDOUT_WR, RequestCreator.ToArray([checkResultRequestObject]).ToList()).ToArray();

                    IsduBufferingResponse isduBufferingResponse = new IsduBufferingResponse(responseData);
                    foreach (ResponseObject response in isduBufferingResponse.Isdus)
                    {
                        RequestObject responseRequest = activeRequestedIsdus[(byte)(response.TransactionId & 0x7F)].Item2;
                        logger?.LogDebug($"Response ISDU: TransactionID: {responseRequest.TransactionId}, Index: {responseRequest.Index}, Sunindex: {responseRequest.Subindex}");
                        if (response.IsErrornous)
                        {
                            logger?.LogWarning($"ISDU Error: {response.Error}");
                        }
                        else if (response.Data != null)
                        {
                            logger?.LogDebug($"Value: " + string.Join(":", response.Data));
                        }
                        else
                        {
                            logger?.LogDebug("OK");
                        }
                        responseIsdusList.Add(responseRequest.UniqueId, (responseRequest, response));
                        activeRequestedIsdus.Remove((byte)(response.TransactionId & 0x7F));

                        if (percentageProcessed != 100 * responseIsdusList.Count() / isdus.Count)
                        {
                            percentageProcessed = 100 * responseIsdusList.Count() / isdus.Count;
                            logger?.LogInformation($"{percentageProcessed} %");
                        }
                    }
                    // Polling stops only when every accepted request has received its reply.
                    return activeRequestedIsdus.Count() == 0;
                }, TimeSpan.FromSeconds(5));

                if (!success)
                {
                    throw new TimeoutException("Buffered operation failed because of ISDU timeout (5 seconds). ");
                }
            }



            // The values come out in ascending key order, which puts replies that arrived out of
            // order back into sequence.
            return responseIsdusList.Values.ToList();



        }


    }




}
