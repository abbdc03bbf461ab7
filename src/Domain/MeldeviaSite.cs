/*
 * Fetches principals from the Meldevia platform through a MeldeviaService built on the caller's
 * request. The static GetCurrentPrincipalCached looks in the caller's user cache first. Only on a
 * miss does it build its own site and service, fetch the current principal and store it under one
 * fixed key.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using DordeVio.Caching;
using DordeVio.MeldeviaServices;
using DordeVio.MeldeviaServices.Objects;

namespace DordeVio.Domain
{
    /// <summary>
    /// The principals of the Meldevia platform the service's request is made to.
    /// </summary>
    public class MeldeviaSite
    {
        private const string currentPrincipalCacheKey = "CurrentPrincipal";
        private readonly MeldeviaService meldeviaService;

        public MeldeviaSite(MeldeviaService meldeviaService)
        {
            this.meldeviaService = meldeviaService;
        }

        /// <summary>
        /// The caller's own principal, kept in the caller's part of the cache.
        /// </summary>
        public static MeldeviaPrincipal GetCurrentPrincipalCached(ICache caching, HttpRequestMessage request)
        {
            var principal = caching.GetFromUserCache<MeldeviaPrincipal>(request, currentPrincipalCacheKey);
            // Only a null from the cache starts a fetch, and whatever the fetch returns, null
            // included, is handed to the cache.
            if (principal == null)
            {
                var site = new MeldeviaSite(new MeldeviaService(LoggerManager.Instance, request));
                principal = site.getCurrentPrincipal();
                caching.AddToUserCache(request, currentPrincipalCacheKey, principal);
            }

            return principal;
        }

        private MeldeviaPrincipal getCurrentPrincipal()
        {
            return meldeviaService.GetMeldeviaResource<MeldeviaPrincipal>("/api/meldevia/principals/current");
        }

        public IEnumerable<MeldeviaPrincipal> SearchPrincipals(string text)
        {
            // The text is escaped as one query value, so spaces or & in it stay inside the text
            // parameter. A null reply becomes an empty list.
            return meldeviaService.GetMeldeviaResource<List<MeldeviaPrincipal>>($"/api/meldevia/principals/search?text={Uri.EscapeDataString(text)}")
                ?? new List<MeldeviaPrincipal>();
        }
    }
}
