/*
 * Tracks in-flight requests for one throttling rule: a total count plus per-user and per-IP
 * counts. Callers check CanAdd before Add, and must call Remove once for each Add with the same
 * request info. No locking is done here.
 */
using System.Collections.Generic;
using System.Net;

namespace Oblatix.ManicTime.Server.RequestThrottling;

public class ThrottledRuleRequestCount
{
    public ThrottlingRule Rule { get; }

    public int TotalRequestCount { get; set; }

    public Dictionary<int, int> RequestCountByUser { get; }

    public Dictionary<IPAddress, int> RequestCountByIp { get; }

    public ThrottledRuleRequestCount(ThrottlingRule rule)
    {
        Rule = rule;
        TotalRequestCount = 0;
        RequestCountByUser = new Dictionary<int, int>();
        RequestCountByIp = new Dictionary<IPAddress, int>();
    }

    public bool CanAdd(ThrottlingRequestInfo request)
    {
        // A null MaxConcurrency makes this comparison false, so the total then imposes no limit.
        if (TotalRequestCount >= Rule.MaxConcurrency)
        {
            return false;
        }

        // Example: with a per-user limit of 2 and two active requests for user 7, a third request
        // is refused. Requests without a user all carry UserId 0 and so share one count.
        if (Rule.MaxConcurrencyPerUser != null && RequestCountByUser.GetValueOrDefault(request.UserId) >= Rule.MaxConcurrencyPerUser)
        {
            return false;
        }

        if (Rule.MaxConcurrencyPerIp != null && RequestCountByIp.GetValueOrDefault(request.RemoteIpAddress) >= Rule.MaxConcurrencyPerIp)
        {
            return false;
        }

        return true;
    }

    public void Add(ThrottlingRequestInfo request)
    {
        TotalRequestCount++;
        // The per-user and per-IP maps are kept only when that limit is set.
        if(Rule.MaxConcurrencyPerUser != null)
        {
            RequestCountByUser[request.UserId] = RequestCountByUser.GetValueOrDefault(request.UserId) + 1;
        }
        if (Rule.MaxConcurrencyPerIp != null)
        {
            RequestCountByIp[request.RemoteIpAddress] = RequestCountByIp.GetValueOrDefault(request.RemoteIpAddress) + 1;
        }
    }

    public void Remove(ThrottlingRequestInfo request)
    {
        TotalRequestCount--;

        if (Rule.MaxConcurrencyPerUser != null)
        {
            var count = RequestCountByUser.GetValueOrDefault(request.UserId);
            // Entries are removed when their count reaches zero, so the maps hold only users and
            // addresses with active requests.
            if (count == 1)
            {
                RequestCountByUser.Remove(request.UserId);
            }
            else
            {
                RequestCountByUser[request.UserId] = count - 1;
            }
        }

        if (Rule.MaxConcurrencyPerIp != null)
        {
            var count = RequestCountByIp.GetValueOrDefault(request.RemoteIpAddress);
            if (count == 1)
            {
                RequestCountByIp.Remove(request.RemoteIpAddress);
            }
            else
            {
                RequestCountByIp[request.RemoteIpAddress] = count - 1;
            }
        }
    }
}
