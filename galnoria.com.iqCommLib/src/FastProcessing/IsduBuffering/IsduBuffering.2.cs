/*
 * Sends a list of ISDU requests over the ISDU buffering channel and gathers their responses. Each
 * reply to a send also carries finished ISDUs, so requests are matched by a 7-bit transaction ID
 * and moved from the active dictionary into a sorted result dictionary while sending continues. A
 * full buffer causes a short sleep and a resend of the same request. Once all requests are sent,
 * CheckResult requests are polled until nothing is active, for at most five seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using galnoria.com.iqCommLib.DataTypes;
using galnoria.com.IQCommLib;


using Microsoft.Extensions.Logging;

using BITS = System.UInt32;

namespace galnoria.com.iqCommLib.FastProcessing.IsduBuffering
{
	public static class IsduBuffering
	{

		public static List<(RequestObject RequestObject, ResponseObject ResponceObject)> Execute(ILogger? logger, IProtocolCommunicator protocolCommunicator, List<IsduObject> isdus)
		{
			int isduIndex = 0;
			Dictionary<byte, (uint IsduIndex, RequestObject IsduRequest)> activeRequestedIsdus = new Dictionary<byte, (uint IsduIndex, RequestObject IsduRequest)>();
			SortedDictionary<uint, (RequestObject IsduRequest, ResponseObject IsduResponse)> responseIsdusList = new SortedDictionary<BITS, (RequestObject IsduRequest, ResponseObject IsduResponse)>();

			uint minCycleTime = protocolCommunicator.ReadMinCycleTime();

			logger?.LogInformation($"Min cycle time: {minCycleTime} us");

			// isdus must not be empty, since every percentage step divides by its count.
			int percentageProcessed = (100 * responseIsdusList.Count()) / isdus.Count;
			logger?.LogInformation($"{percentageProcessed} %");

			while (isduIndex < isdus.Count)
			{
				// Transaction IDs wrap every 128 requests, so index 130 reuses ID 2. Adding it
				// fails if ID 2 is still awaiting its response.
				logger?.LogDebug($"Queue new ISDU: TransactionID: {(byte)(isduIndex & 127)} Index: {isdus[isduIndex].Index}, Sunindex: {isdus[isduIndex].Subindex}");

				var requestToDevice = new RequestObject((uint)isduIndex, isdus[isduIndex]);

				logger?.LogTrace("Request Value: " + string.Join<byte>(":", RequestCreator.ToArray(requestToDevice).ToList()));

				var dataResponse = protocolCommunicator.SendRecvCommand(
					IQCommChannel.IQCMD_Channel_ISDUBUFFERING,
					IQCommand.IQCOM_CMD_ISDUBUFFERING_REQUESTSEND,
					RequestCreator.ToArray(requestToDevice).ToList()).ToArray();

				logger?.LogTrace("Response Value: " + string.Join<byte>(":", dataResponse));

				var responseIsdu = new IsduBufferingResponse(dataResponse);

				// Result 0 records the request as active and advances. Any code other than 0, 1
				// and 2 is stored at once as a final error response, and the index advances
				// without waiting for the device.
				switch (responseIsdu.RequestResult)
				{
					case 0:
						logger?.LogDebug($"RequestResult: Successfull");
						activeRequestedIsdus.Add((byte)(isduIndex & 127), ((uint)isduIndex, requestToDevice));
						isduIndex++;
						break;
          case 1:
						logger?.LogWarning($"RequestResult: Input Buffer is full");
						// The cycle time is in microseconds, so dividing by 1000 gives
						// milliseconds. For example, 2500 becomes 2, and anything below 1000
						// sleeps 0. The index does not advance, so the same request is sent again.
						System.Threading.Thread.Sleep((int)(minCycleTime/1000));
						break;
          case 2:
						logger?.LogWarning($"RequestResult: Output Buffer is full");
						System.Threading.Thread.Sleep((int)(minCycleTime/1000));
						break;
					default:
						logger?.LogError($"RequestResult: Errror: {responseIsdu.RequestResult}");
						var response = new ResponseObject((byte)(isduIndex & 127), responseIsdu.RequestResult);
						responseIsdusList.Add((uint)isduIndex, (requestToDevice, response));
						isduIndex++;
						break;
				}

				// Completed ISDUs come back with every reply, including retries, so they are
				// collected here rather than only at the end.
				foreach (var responseIsduProcessed in responseIsdu.Isdus)
				{
					// Remove from requested
					var currentIsdu = activeRequestedIsdus[(byte)(responseIsduProcessed.TransactionId & 127)].IsduRequest;

					logger?.LogDebug($"Response ISDU: TransactionID: {currentIsdu.TransactionId}, Index: {currentIsdu.Index}, Sunindex: {currentIsdu.Subindex}");

					if (responseIsduProcessed.Data != null)
					{
						logger?.LogDebug("Value: " + string.Join<byte>(":", responseIsduProcessed.Data));
					}
					else
					{
						logger?.LogDebug($"OK");
					}

					// The result dictionary is sorted by key, so the final list comes out in
					// ascending key order regardless of completion order.
					responseIsdusList.Add(currentIsdu.UniqueId, (currentIsdu, responseIsduProcessed));
					activeRequestedIsdus.Remove((byte)(responseIsduProcessed.TransactionId & 127));
				}

				// Logs only when the integer percentage changes.
				if (percentageProcessed != ((100 * responseIsdusList.Count()) / isdus.Count))
				{
					percentageProcessed = (100 * responseIsdusList.Count()) / isdus.Count;
					logger?.LogInformation($"{percentageProcessed} %");
				}
			};

			RequestObject checkResultRequestObject = RequestObject.CheckResult();

			// SpinUntil reruns this poll until it returns true or five seconds pass, and it
			// returns false on timeout.
			bool checkResultResponse = SpinWait.SpinUntil(() =>
			{
				logger?.LogDebug("Check response");

				var dataResponseForOpen = protocolCommunicator.SendRecvCommand(
					IQCommChannel.IQCMD_Channel_ISDUBUFFERING,
					IQCommand.IQCOM_CMD_ISDUBUFFERING_REQUESTSEND,
					RequestCreator.ToArray(checkResultRequestObject).ToList()).ToArray();

				var responseIsdu = new IsduBufferingResponse(dataResponseForOpen);

				foreach (var responseIsduProcessed in responseIsdu.Isdus)
				{
					// Remove from requested
					var currentIsdu = activeRequestedIsdus[(byte)(responseIsduProcessed.TransactionId & 127)].IsduRequest;

					logger?.LogDebug($"Response ISDU: TransactionID: {currentIsdu.TransactionId}, Index: {currentIsdu.Index}, Sunindex: {currentIsdu.Subindex}");

					// Errors are only logged here, and the response is stored like any other.
					if (responseIsduProcessed.IsErrornous)
					{
						logger?.LogWarning($"ISDU Error: {responseIsduProcessed.Error}");
					}
					else if (responseIsduProcessed.Data != null)
					{
						logger?.LogDebug("Value: " + string.Join<byte>(":", responseIsduProcessed.Data));
					}
					else
					{
						logger?.LogDebug($"OK");
					}

					responseIsdusList.Add(currentIsdu.UniqueId, (currentIsdu, responseIsduProcessed));
					activeRequestedIsdus.Remove((byte)(responseIsduProcessed.TransactionId & 127));

					if (percentageProcessed != ((100 * responseIsdusList.Count()) / isdus.Count))
					{
						percentageProcessed = (100 * responseIsdusList.Count()) / isdus.Count;
						logger?.LogInformation($"{percentageProcessed} %");
					}
				}

				return activeRequestedIsdus.Count() == 0;


			}, TimeSpan.FromSeconds(5));

			if (!checkResultResponse) 
				throw new TimeoutException("Buffered operation failed because of ISDU timeout (5 seconds). ");

			return responseIsdusList.Values.ToList();
		}
	}




}
