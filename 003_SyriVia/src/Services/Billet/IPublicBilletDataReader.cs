/*
 * Reads public billet data identified by its GUID.
 */
using System;
using SyriVia.Models.Billet;

namespace SyriVia.Services.Billet
{
    public interface IPublicBilletDataReader
    {
        PublicBilletData Read(Guid guid);
    }
}
