/*
 * Maps the domain model onto an EF Core context. ConfigureConventions binds every Para property
 * through ParaDonusturucu. OnModelCreating first scans the assembly holding Entity for concrete
 * Entity subclasses: it registers each one, turns off key generation and drops DomainEvents from
 * aggregate roots. It then configures individual entities. Collections kept in private fields are
 * handled in one of two ways: mapped as child tables with field access and cascade delete, or
 * hidden behind an ignored public property and stored from the private field through JsonOlarak.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using PrileNix.Application.Ayarlar;
using PrileNix.Domain.Bildirimler;
using PrileNix.Domain.Isletme;
using PrileNix.Domain.Kasa;
using PrileNix.Domain.Katalog;
using PrileNix.Domain.Kimlik;
using PrileNix.Domain.Online;
using PrileNix.Domain.Ortak;
using PrileNix.Domain.Salonlar;
using PrileNix.Domain.Satis;
using PrileNix.Domain.Senkron;
using PrileNix.Domain.Sadakat;
using PrileNix.Domain.Stok;

namespace PrileNix.Infrastructure.Kalicilik;

public sealed class CafeDbContext : DbContext
{
    public CafeDbContext(DbContextOptions<CafeDbContext> secenekler) : base(secenekler)
    {
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access rather than holding a field.
    /// ReceteKalemi, Boy and UrunSecenegi have no set here and are reached only through their
    /// owners' navigations.
    /// </summary>
    public DbSet<Sube> Subeler => Set<Sube>();
    public DbSet<Kullanici> Kullanicilar => Set<Kullanici>();
    public DbSet<Kategori> Kategoriler => Set<Kategori>();
    public DbSet<Urun> Urunler => Set<Urun>();
    public DbSet<Ekstra> Ekstralar => Set<Ekstra>();
    public DbSet<StokKalemi> StokKalemleri => Set<StokKalemi>();
    public DbSet<HammaddeKategorisi> HammaddeKategorileri => Set<HammaddeKategorisi>();
    public DbSet<Fatura> Faturalar => Set<Fatura>();
    public DbSet<ZaiyatKaydi> Zaiyatlar => Set<ZaiyatKaydi>();
    public DbSet<Siparis> Siparisler => Set<Siparis>();
    public DbSet<Iade> Iadeler => Set<Iade>();
    public DbSet<Vardiya> Vardiyalar => Set<Vardiya>();
    public DbSet<Musteri> Musteriler => Set<Musteri>();
    public DbSet<OnlineSiparis> OnlineSiparisler => Set<OnlineSiparis>();
    public DbSet<Kurye> Kuryeler => Set<Kurye>();
    public DbSet<SayimKaydi> Sayimlar => Set<SayimKaydi>();
    public DbSet<SadakatHesabi> SadakatHesaplari => Set<SadakatHesabi>();
    public DbSet<Salon> Salonlar => Set<Salon>();
    public DbSet<Masa> Masalar => Set<Masa>();
    public DbSet<Bildirim> Bildirimler => Set<Bildirim>();
    public DbSet<SenkronKaydi> SenkronKuyrugu => Set<SenkronKaydi>();
    public DbSet<AyarKaydi> Ayarlar => Set<AyarKaydi>();

    /// <summary>
    /// The convention applies by type. Para members mapped later by name, such as Boy's FiyatFarki,
    /// get the same conversion without per-property setup.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder yapilandirma)
    {
        // Tüm Para alanları tek dönüştürücü kuralıyla bağlanır.
        yapilandirma.Properties<Para>().HaveConversion<ParaDonusturucu>();
    }

    protected override void OnModelCreating(ModelBuilder model)
    {
        // Kimlikler uygulama tarafından atanır — veritabanı üretmez.
        foreach (var tip in typeof(Entity).Assembly.GetTypes()
                     .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(Entity).IsAssignableFrom(t))
                     .ToList())
        {
            // Registering by type puts every concrete Entity subclass of that assembly into the
            // model, even one with no DbSet above.
            var varlik = model.Entity(tip);
            // The database never fills Id, so it must be set before saving. A default Id is
            // inserted as it stands.
            varlik.Property(nameof(Entity.Id)).ValueGeneratedNever();
            // Alan olayları kalıcılığı değil — haritalamadan çıkar.
            if (typeof(AggregateRoot).IsAssignableFrom(tip))
            {
                // The string name lets one call cover every aggregate type found by the scan.
                varlik.Ignore(nameof(AggregateRoot.DomainEvents));
            }
        }

        // Ayar kaydının birincil anahtarı Anahtar alanıdır.
        model.Entity<AyarKaydi>().HasKey(a => a.Anahtar);

        model.Entity<Kullanici>(b =>
        {
            // The same user name may exist in different branches. A second one in the same branch
            // fails on save.
            b.HasIndex(k => new { k.SubeId, k.KullaniciAdi }).IsUnique();
            b.Ignore(k => k.Yetkiler);
            // Private alanlar EF'e adla bildirilir; kolon adları PinHash/SifreHash.
            b.Property<string>("_pinHash").HasColumnName("PinHash");
            // These strings must match the private field names in Kullanici exactly. After a
            // rename, the mapping points at a member that no longer exists.
            b.Property<string>("_sifreHash").HasColumnName("SifreHash");
        });

        model.Entity<ReceteKalemi>(b =>
        {
            b.Property(r => r.Alternatifler).JsonOlarak();
            // The member is mapped by name, so renaming it in ReceteKalemi must be matched here.
            b.Property<bool>("BoyaGoreOlceklenir");
        });

        // Carpan ve FiyatFarki private alanlarda — EF'e adla bildir.
        model.Entity<Boy>(b =>
        {
            b.Property<decimal>("Carpan");
            b.Property<Para>("FiyatFarki");
        });

        model.Entity<UrunSecenegi>(b =>
        {
            // The foreign key UrunSecenegiId is a shadow column with no inverse navigation.
            // Deleting an option deletes its rows.
            b.HasMany(s => s.EkMalzemeler).WithOne().HasForeignKey("UrunSecenegiId")
                .OnDelete(DeleteBehavior.Cascade);
            // Field access makes EF read and fill the backing collection rather than going through
            // the property.
            b.Navigation(s => s.EkMalzemeler)
                .UsePropertyAccessMode(PropertyAccessMode.Field);
        });

        model.Entity<Urun>(b =>
        {
            // Ekstra has its own set, but no relationship to Urun is mapped through this property.
            b.Ignore(u => u.Ekstralar);
            // Unlike Secenekler and Boylar, this key is not marked IsRequired.
            b.HasMany(u => u.Recete).WithOne().HasForeignKey("UrunId")
                .OnDelete(DeleteBehavior.Cascade);
            b.HasMany(u => u.Secenekler).WithOne().HasForeignKey("UrunId").IsRequired()
                .OnDelete(DeleteBehavior.Cascade);
            b.HasMany(u => u.Boylar).WithOne().HasForeignKey("UrunId").IsRequired()
                .OnDelete(DeleteBehavior.Cascade);
            b.Navigation(u => u.Recete)
                .UsePropertyAccessMode(PropertyAccessMode.Field);
            b.Navigation(u => u.Secenekler)
                .UsePropertyAccessMode(PropertyAccessMode.Field);
            b.Navigation(u => u.Boylar)
                .UsePropertyAccessMode(PropertyAccessMode.Field);
        });

        model.Entity<Fatura>(b =>
        {
            b.HasMany(f => f.Kalemler).WithOne().HasForeignKey("FaturaId").IsRequired()
                .OnDelete(DeleteBehavior.Cascade);
            b.Navigation(f => f.Kalemler)
                .UsePropertyAccessMode(PropertyAccessMode.Field);
        });

        // Dusumler stays inside the ZaiyatKaydi row rather than a child table.
        model.Entity<ZaiyatKaydi>(b => b.Property(z => z.Dusumler).JsonOlarak());

        model.Entity<SayimKaydi>(b =>
        {
            b.HasIndex(x => x.SubeId);
        });

        model.Entity<SiparisKalemi>(b =>
        {
            b.Ignore(k => k.Sarfiyat);
            // The private list is stored under the public name Sarfiyat, so the column keeps that
            // name while the ignored property is not mapped.
            b.Property<System.Collections.Generic.List<StokDusumu>>("_sarfiyat").HasColumnName("Sarfiyat").JsonOlarak();
        });

        model.Entity<Siparis>(b =>
        {
            b.HasMany(s => s.Kalemler).WithOne().HasForeignKey("SiparisId").IsRequired()
                .OnDelete(DeleteBehavior.Cascade);
            b.HasMany(s => s.Odemeler).WithOne().HasForeignKey("SiparisId").IsRequired()
                .OnDelete(DeleteBehavior.Cascade);
            b.Navigation(s => s.Kalemler)
                .UsePropertyAccessMode(PropertyAccessMode.Field);
            b.Navigation(s => s.Odemeler)
                .UsePropertyAccessMode(PropertyAccessMode.Field);
            b.Property(s => s.SepetIndirimi).JsonOlarak();
            // The index is not unique, so the database itself allows two orders with the same
            // SubeId and No.
            b.HasIndex(s => new { s.SubeId, s.No });
        });

        model.Entity<Iade>(b =>
        {
            b.Ignore(i => i.Kalemler);
            // Return lines live in one column of the Iade row. Payment lines, by contrast, are a
            // cascading child table.
            b.Property<System.Collections.Generic.List<IadeKalemi>>("_kalemler").HasColumnName("Kalemler").JsonOlarak();
            b.HasMany(i => i.OdemeSatirlari).WithOne().HasForeignKey("IadeId").IsRequired()
                .OnDelete(DeleteBehavior.Cascade);
            b.Navigation(i => i.OdemeSatirlari)
                .UsePropertyAccessMode(PropertyAccessMode.Field);
        });

        model.Entity<Vardiya>(b =>
        {
            b.Ignore(v => v.Satislar);
            b.Ignore(v => v.Iadeler);
            b.Ignore(v => v.NakitHareketleri);
            // Both dictionaries are keyed by string and written from the private fields, so the
            // ignored public properties are never read by EF.
            b.Property<System.Collections.Generic.Dictionary<string, Para>>("_satislar").HasColumnName("Satislar").JsonOlarak();
            b.Property<System.Collections.Generic.Dictionary<string, Para>>("_iadeler").HasColumnName("Iadeler").JsonOlarak();
            b.Property<System.Collections.Generic.List<NakitHareketi>>("_nakitHareketleri").HasColumnName("NakitHareketleri").JsonOlarak();
            b.Property(v => v.Rapor).JsonOlarak();
        });

        model.Entity<OnlineSiparis>(b =>
        {
            b.Ignore(s => s.Kalemler);
            // Ignored members are not stored. A LINQ query filtering on Bitti or EylemBekliyor
            // cannot be translated to SQL.
            b.Ignore(s => s.Bitti);
            b.Ignore(s => s.EylemBekliyor);
            b.Property<System.Collections.Generic.List<OnlineKalem>>("_kalemler").HasColumnName("Kalemler").JsonOlarak();
            // An order from a platform with an already stored DisKimlik is rejected on save, which
            // blocks duplicate imports.
            b.HasIndex(s => new { s.Platform, s.DisKimlik }).IsUnique();
            b.HasIndex(s => new { s.SubeId, s.Gun });
        });

        model.Entity<Kurye>(b =>
        {
            b.HasIndex(k => k.SubeId);
        });

        model.Entity<Musteri>(b =>
        {
            // Phone numbers are unique across all branches, unlike user names, which are unique
            // per branch.
            b.HasIndex(m => m.Telefon).IsUnique();
        });

        model.Entity<SadakatHesabi>(b =>
        {
            b.Ignore(h => h.Damgalar);
            b.Property<System.Collections.Generic.List<System.DateTimeOffset>>("_damgalar").HasColumnName("Damgalar").JsonOlarak();
            b.Property(h => h.Kural).JsonOlarak();
            // A customer can hold at most one loyalty account.
            b.HasIndex(h => h.MusteriId).IsUnique();
        });
    }
}
