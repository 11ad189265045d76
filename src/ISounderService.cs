using System;

namespace Torrimex.Navsuite.Services
{
    /// <summary>
    /// The service behind a sounder device; the device exposes it but no member is called yet.
    /// </summary>
    public interface ISounderService
    {
    }
}
