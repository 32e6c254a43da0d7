using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PrileNix.Domain.Ortak;

namespace PrileNix.Application.Ayarlar;

/// <summary>Para alanları veritabanında yalın ondalık tutar olarak durur.</summary>
public sealed class ParaDonusturucu : ValueConverter<Para, decimal>
{
    public ParaDonusturucu() : base(p => p.Tutar, t => new Para(t)) { }
}
