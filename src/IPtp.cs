/*
 * Declares a disposable PTP channel: each call sends an operation code with uint arguments, with
 * no data phase, a received one or a sent one, and returns the response code.
 */
using System;

namespace LicznikMigawki {
    internal interface IPtp : IDisposable {
        // Zwraca kod odpowiedzi PTP (0x2001 OK)
        uint Command(ushort op, params uint[] args);
        // Zwraca kod odpowiedzi; data = dane odebrane
        uint Read(ushort op, out byte[] data, params uint[] args);
        // Zwraca kod odpowiedzi; data wysylane jako data phase
        uint Write(ushort op, byte[] data, params uint[] args);
        uint[] LastParams { get; }
    }
}
