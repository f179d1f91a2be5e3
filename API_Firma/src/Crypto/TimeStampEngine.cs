/*
 * Digests the data with the run's algorithm and sends an RFC 3161 request as an HTTP POST. The
 * request asks for the TSA certificate and carries a random nonce, and the reply is checked
 * against it. Any failure, from a network error to a refused stamp, is caught and returned as a
 * FAIL result with a null response.
 */
using System;
using System.Linq;
using System.Net;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.Melrotor.MelrotorSign.MelrotorCrypto;

namespace Org.Melrotor.MelrotorSign.API_Firma.Crypto
{
    /// <summary>
    /// Asks the time-stamping authority at timeStampConfig.url for an RFC 3161 token over the
    /// data. lastHashCrypted is the Base64 of the token's signature value.
    /// </summary>
    public class TimeStampEngine
    {
        public String lastHashCrypted = null;

        public TimeStampResponse DoSignatureToTSR(SignConfig sign, DataToSign data, out ResultDetailed rd)
        {
            try
            {
                DigestAlgorithm alg = DigestAlgorithm.FromName(sign.signAlgorithm);
                // A null file name keeps this internal digest from reporting status.
                Digest digest = SignatureEngine.GetDigestFromData(sign, data.OpenStream(), null, alg);
                TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
                generator.SetCertReq(true);
                // The nonce is a random non-negative number below 2^64, which Validate compares
                // with the one in the reply.
                TimeStampRequest request = generator.Generate(alg.Oid, digest.getHash(), new BigInteger(64, new SecureRandom()));
                TimeStampResponse response;
                using (WebClient client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/timestamp-query";
                    response = new TimeStampResponse(client.UploadData(sign.timeStampConfig.url, request.GetEncoded()));
                }
                response.Validate(request);
                // A rejected reply passes Validate without a token, so this check is what turns it
                // into an error carrying the TSA's status text.
                if (response.TimeStampToken == null)
                {
                    throw new TspException("Timestamp not granted: " + response.GetStatusString());
                }
                lastHashCrypted = Convert.ToBase64String(response.TimeStampToken.ToCmsSignedData().GetSignerInfos().GetSigners().First().GetSignature());
                rd = new ResultDetailed(ResultDetailed.Result.OK);
                return response;
            }
            catch (Exception e)
            {
                rd = new ResultDetailed(ResultDetailed.Result.FAIL, e.Message);
                return null;
            }
        }
    }
}
