/*
 * Holds the token endpoint's JSON reply, with the two time values read as DateTime.
 */
using System;

namespace Belrinor.Hub.Sdk.CognitiveServices
{
    public class GetTokenResponse
    {
        public string bearer;
        public string region;
        public DateTime creationTime;
        public DateTime lifeTime;
    }
}
