// Part of the data service stand-in: the bond figures the service computes from a given clean price
// or yield, with textbook formulas for a fixed-coupon bond; a floater counts as fixed at its current
// coupon. Terms come from the rows of bondcalc/udf_bond_props_current, curves from the dated rows of
// bondcalc/curves (Data/calculator.json; the latest row on or before the date).
// Day count actual/365. Coupons fall every 12/PaymentsNumber months backward from maturity, the first
// period starting at placing; a coupon pays Nominal * Rate * days / 365, and the accrued interest is
// that sum for the days since the last coupon, rounded to 0.01. An offer (put) redeems the nominal
// with the coupon accrued up to its date.
// Prices are percent of nominal (clean; answered to 1e-6); yields are fractions (0.085 for 8.5%).
// Effective yield y discounts each flow by (1 + y)^(days / 365); nominal = per-period compounding
// times frequency; simple = (flows - dirty) / dirty * 365 / days. Duration (Macaulay) in days,
// modified duration in years, convexity in years squared, PVBP per 100 of nominal for 1 bp.
// Spreads in basis points: G-spread against the G-curve at the duration, T-spread against it at the
// term, Z-spread a constant added to the curve's zero rates, discount margin over the swap curve at
// the coupon period.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalnerelAddIn.REST.Cache;

namespace GalnerelAddIn.Service
{
    public static class BondCalculator
    {
        private const string Terms = "bondcalc/udf_bond_props_current";

        private class Bond
        {
            public double Nominal, Rate;
            public int Frequency;
            public DateTime Placed, Maturity;
            public DateTime? Put;
        }

        /// <summary>Figures for one horizon (maturity or offer): flows as (years from the date, amount).</summary>
        private class Figures
        {
            public List<(double Years, double Amount)> Flows;
            public double Dirty, Eff, Nom, Simple, Days, Modified, Convexity, Pvbp;
        }

        /// <summary>bondcalc/ByRelCleanPrice: args bond, clean price (percent), date.</summary>
        public static object ByPrice(string field, IList<string> args)
        {
            var bond = Load(args, 3);
            if (bond == null || !(Number(args[1]) is double clean) || clean <= 0 || !(Day(args[2]) is DateTime date) || Aci(bond, date) is not double aci)
                return null;
            if (field == "OutstandingNominal")
                return bond.Nominal;
            if (field == "CY")
                return Out(bond.Rate * 100 / clean);
            double dirty = bond.Nominal * clean / 100 + aci;
            var mat = Solve(bond, date, bond.Maturity, dirty);
            var put = bond.Put is DateTime p && p > date ? Solve(bond, date, p, dirty) : null;
            (Figures Figures, DateTime Date) worst = put != null && put.Eff < mat.Eff ? (put, bond.Put.Value) : (mat, bond.Maturity);
            (Figures Figures, DateTime Date) best = put != null && put.Eff > mat.Eff ? (put, bond.Put.Value) : (mat, bond.Maturity);
            double? Spread(double? yield, string curve, double years) =>
                yield is double y && Curve(curve, date) is Func<double, double> rate ? (y - rate(years)) * 10000 : (double?)null;
            switch (field)
            {
                case "YTMeff": case "YTMFloatersEstimated": return Out(mat.Eff);
                case "YTOeff": return Out(put?.Eff);
                case "YTMnom": return Out(mat.Nom);
                case "YTOnom": return Out(put?.Nom);
                case "YTMsimple": return Out(mat.Simple);
                case "YTOsimple": return Out(put?.Simple);
                case "DurationToMaturityDays": return Out(mat.Days);
                case "DurationToPutCallDays": return Out(put?.Days);
                case "DurationToMaturityYearsFloatersEstimated": return Out(mat.Days / 365);
                case "ModifiedDurationToMaturity": case "ModifiedDurationFloatersEstimated": return Out(mat.Modified);
                case "ModifiedDurationToPutCall": return Out(put?.Modified);
                case "ConvexityToMaturity": return Out(mat.Convexity);
                case "ConvexityToPutCall": return Out(put?.Convexity);
                case "PVBPToMaturity": return Out(mat.Pvbp);
                case "PVBPToPutCall": return Out(put?.Pvbp);
                case "YTW": return Out(worst.Figures.Eff);
                case "YTB": return Out(best.Figures.Eff);
                case "YTWExerciseDate": return worst.Date;
                case "YTBExerciseDate": return best.Date;
                case "GSpread": return Out(Spread(mat.Eff, "gcurve", mat.Days / 365));
                case "TSpread": return Out(Spread(mat.Eff, "gcurve", (bond.Maturity - date).TotalDays / 365));
                case "DiscountMargin": return Out(Spread(mat.Nom, "swap", 1.0 / bond.Frequency));
                case "ZSpreadGCurve": return Out(ZSpread(mat, Curve("gcurve", date)));
                case "ZSpreadSwap": return Out(ZSpread(mat, Curve("swap", date)));
                default: return null;
            }
        }

        /// <summary>bondcalc/ByYeldToMaturityEff and ByYeldToOffertEff: args bond, effective yield, date.</summary>
        public static object ByYield(string field, IList<string> args, bool toOffer)
        {
            var bond = Load(args, 3);
            if (field != "CleanPricePercent" || bond == null || !(Number(args[1]) is double yield) || yield <= -1 || !(Day(args[2]) is DateTime date) || Aci(bond, date) is not double aci)
                return null;
            var horizon = toOffer ? bond.Put : bond.Maturity;
            if (!(horizon > date))
                return null;
            return Out(Math.Round((Flows(bond, date, horizon.Value).Sum(f => f.Amount / Math.Pow(1 + yield, f.Years)) - aci) / bond.Nominal * 100, 6));
        }

        /// <summary>emissions/aci: args bond, date; the accrued interest in money.</summary>
        public static object AccruedInterest(string field, IList<string> args)
        {
            var bond = Load(args, 2);
            return field == "ACI" && bond != null && Day(args[1]) is DateTime date ? Aci(bond, date) : null;
        }

        /// <summary>emissions/nonquot_diachronic_props: args bond, date; the nominal outstanding while the bond lives.</summary>
        public static object Outstanding(string field, IList<string> args)
        {
            var bond = Load(args, 2);
            return field == "outstanding_nominal_price" && bond != null && Day(args[1]) is DateTime date && date >= bond.Placed && date <= bond.Maturity
                ? bond.Nominal : (object)null;
        }

        private static Bond Load(IList<string> args, int count)
        {
            if (args.Count != count || string.IsNullOrWhiteSpace(args[0]))
                return null;
            string Text(string field) => DataService.Find(Terms, field, new[] { args[0] })?[field]?.ToString();
            var bond = new Bond
            {
                Nominal = Number(Text("GalnerelNominalNew")) ?? 0,
                Rate = (Number(Text("GalnerelCurrentCuponRate")) ?? 0) / 100,
                Frequency = (int)(Number(Text("GalnerelPaymentsNumber")) ?? 0),
                Placed = Day(Text("GalnerelDateOfPlacing")) ?? DateTime.MinValue,
                Maturity = Day(Text("GalnerelMaturityDate")) ?? DateTime.MinValue,
                Put = Day(Text("GalnerelPutDate")),
            };
            return bond.Nominal > 0 && bond.Frequency > 0 && 12 % bond.Frequency == 0 && bond.Maturity > bond.Placed ? bond : null;
        }

        /// <summary>Coupon dates after placing up to maturity, each with the start of its period.</summary>
        private static IEnumerable<(DateTime Start, DateTime End)> Periods(Bond bond)
        {
            var ends = new List<DateTime>();
            for (var (k, end) = (0, bond.Maturity); end > bond.Placed; k++, end = bond.Maturity.AddMonths(-k * 12 / bond.Frequency))
                ends.Insert(0, end);
            return ends.Select((end, i) => (i == 0 ? bond.Placed : ends[i - 1], end));
        }

        /// <summary>Accrued interest on a date inside the bond's life, rounded to 0.01.</summary>
        private static double? Aci(Bond bond, DateTime date)
        {
            foreach (var (start, end) in Periods(bond))
                if (date >= start && date < end)
                    return Math.Round(bond.Nominal * bond.Rate * (date - start).TotalDays / 365, 2);
            return null;
        }

        /// <summary>Flows after the date up to the horizon, which pays the nominal and the coupon accrued to it.</summary>
        private static List<(double Years, double Amount)> Flows(Bond bond, DateTime date, DateTime horizon)
        {
            var flows = new List<(double, double)>();
            foreach (var (start, end) in Periods(bond).Where(p => p.End > date && p.Start < horizon))
            {
                var pay = end < horizon ? end : horizon;
                flows.Add(((pay - date).TotalDays / 365, bond.Nominal * bond.Rate * (pay - start).TotalDays / 365 + (pay == horizon ? bond.Nominal : 0)));
            }
            return flows;
        }

        private static Figures Solve(Bond bond, DateTime date, DateTime horizon, double dirty)
        {
            var f = new Figures { Flows = Flows(bond, date, horizon), Dirty = dirty };
            f.Eff = Root(y => f.Flows.Sum(c => c.Amount / Math.Pow(1 + y, c.Years)) - dirty);
            var pv = f.Flows.Select(c => (c.Years, Value: c.Amount / Math.Pow(1 + f.Eff, c.Years))).ToList();
            double years = pv.Sum(c => c.Years * c.Value) / dirty;
            f.Nom = bond.Frequency * (Math.Pow(1 + f.Eff, 1.0 / bond.Frequency) - 1);
            f.Simple = (f.Flows.Sum(c => c.Amount) - dirty) / dirty / f.Flows.Last().Years;
            f.Days = years * 365;
            f.Modified = years / (1 + f.Eff);
            f.Convexity = pv.Sum(c => c.Years * (c.Years + 1) * c.Value) / dirty / Math.Pow(1 + f.Eff, 2);
            f.Pvbp = f.Modified * dirty / bond.Nominal * 100 * 0.0001;
            return f;
        }

        /// <summary>The constant z with sum of flows / (1 + zero rate + z)^years = dirty price.</summary>
        private static double? ZSpread(Figures f, Func<double, double> rate) =>
            rate == null ? (double?)null : Root(z => f.Flows.Sum(c => c.Amount / Math.Pow(1 + rate(c.Years) + z, c.Years)) - f.Dirty) * 10000;

        /// <summary>The root of a decreasing function between -0.99 and 10, by bisection.</summary>
        private static double Root(Func<double, double> fn)
        {
            double lo = -0.99, hi = 10;
            for (int i = 0; i < 200 && hi - lo > 1e-15; i++)
            {
                double mid = (lo + hi) / 2;
                if (fn(mid) > 0) lo = mid; else hi = mid;
            }
            return (lo + hi) / 2;
        }

        /// <summary>The curve's zero rate (fraction) at a term in years, linear between points and flat outside.</summary>
        private static Func<double, double> Curve(string name, DateTime date)
        {
            var row = DataService.Find("bondcalc/curves", "rates", new[] { name, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "PREV" });
            if (row == null)
                return null;
            var terms = row["terms"].ToObject<double[]>();
            var rates = row["rates"].ToObject<double[]>().Select(r => r / 100).ToArray();
            return t =>
            {
                int i = Array.FindIndex(terms, x => x >= t);
                if (i < 0) return rates.Last();
                if (i == 0) return rates[0];
                return rates[i - 1] + (rates[i] - rates[i - 1]) * (t - terms[i - 1]) / (terms[i] - terms[i - 1]);
            };
        }

        private static object Out(double? value) => value is double v && !double.IsNaN(v) && !double.IsInfinity(v) ? v : (object)null;

        private static double? Number(string text) =>
            double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : (double?)null;

        private static DateTime? Day(string text) => DataService.ParseDate(text?.Trim());
    }
}
