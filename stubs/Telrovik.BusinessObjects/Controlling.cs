// Stand-in for the Controlling part of Telrovik.BusinessObjects (see ITelrovikService.cs).
using System;
using Telrovik.BusinessObjects.Business.Kostenstelle;
using Telrovik.BusinessObjects.Business.Kostenträger;
using Telrovik.BusinessObjects.Controlling.Finanzcontrolling;
using Telrovik.BusinessObjects.Controlling.Finanzcontrolling.Artikel;

namespace Telrovik.BusinessObjects.Controlling
{
    public class BasisDto
    {
        public BasisDto(BasisType type, int year)
        {
            Type = type;
            Year = year;
        }

        public BasisType Type { get; set; }
        public int Year { get; set; }

        public enum BasisType
        {
            Plan,
            Forecast
        }
    }

    public class ControllingValueCollection
    {
        public ControllingValue[] Values { get; set; }
        public object[] AGroupObjects { get; set; }
        public object[] BGroupObjects { get; set; }
    }

    public class ControllingValue
    {
        public int? AGroupId { get; set; }
        public int? BGroupId { get; set; }
        public decimal Value { get; set; }
    }
}

namespace Telrovik.BusinessObjects.Controlling.Finanzcontrolling
{
    public class ControllingKostenartListDto
    {
        public int Id { get; set; }
        public bool IsDeleted { get; set; }
        public Bilanzgruppe Bilanzgruppe { get; set; }
    }

    public enum Bilanzgruppe
    {
        Erträge,
        Aufwendungen
    }
}

namespace Telrovik.BusinessObjects.Controlling.Finanzcontrolling.Artikel
{
    public class ArtikelListDto
    {
        public int Id { get; set; }
    }
}

namespace Telrovik.BusinessObjects.Controlling.Finanzcontrolling.Buchungen
{
    public abstract class PlanungsbuchungDto
    {
        public int Id { get; set; }
        public decimal Betrag { get; set; }
        public ControllingKostenartListDto Kostenart { get; set; }
        public KostenstelleListDto Kostenstelle { get; set; }
        public KostenträgerListDto Kostenträger { get; set; }
        public DateTime Periode { get; set; }
        public string Quelle { get; set; }
        public string Text { get; set; }
        public DateTime? PlanstandDatum { get; set; }
    }

    public class PlanbuchungDto : PlanungsbuchungDto
    {
    }

    public class ForecastbuchungDto : PlanungsbuchungDto
    {
    }

    public class ArtikelplanbuchungDto : PlanbuchungDto
    {
        public ArtikelListDto Artikel { get; set; }
        public decimal Menge { get; set; }
        public decimal Einzelpreis { get; set; }
    }

    public class ArtikelforecastbuchungDto : ForecastbuchungDto
    {
        public ArtikelListDto Artikel { get; set; }
        public decimal Menge { get; set; }
        public decimal Einzelpreis { get; set; }
    }
}
