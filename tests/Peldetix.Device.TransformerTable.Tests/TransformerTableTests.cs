/*
 * Checks the transformer tables: the nominal turns ratio and its relative deviation, vector-group
 * search from the signed ratios of a test set, and the mapping from a phase angle to a vector
 * number.
 */
using Peldetix.Device.TransformerTable.Transformer;
using Xunit;

namespace Peldetix.Device.TransformerTable.Tests;

public class TransformerTableTests
{
   [Fact]
   public void NominalTurnsRatioOfDynComesFromRatedVoltages()
   {
      // Dyn: delta primary against the star's phase voltage, so the turns ratio is the voltage ratio times sqrt(3).
      double nominal = General.Calc_Nominal_TR(Tables.GenMA_Combi_D_yn, 10000, 400, VectorGroups.V5, 'A');
      // 10000 / 400 = 25, times √3 ≈ 43.30.
      Assert.Equal(25 * Math.Sqrt(3), nominal, 6);

      double deviation = General.Calc_Deviation(Tables.GenMA_Combi_D_yn, nominal * 1.01, 10000, 400, VectorGroups.V5, 'A');
      // A measured ratio 1 % above nominal gives a deviation of 0.01.
      Assert.Equal(0.01, deviation, 9);
   }

   [Fact]
   public void VectorGroupSearchPicksTheSmallestRatioAndTurnsByPolarity()
   {
      var set = new KennzahlTestSet(Kennzahlsuche.KZS_D__y_);
      set.Kennzahlen[0].Ratio = 40.1;
      set.Kennzahlen[1].Ratio = 0.02;
      set.Kennzahlen[2].Ratio = 40.3;
      // The ratio closest to zero, at index 1, picks vector 5 while it is positive.
      Assert.Equal(5, set.DetectKennzahl().i);

      set.Kennzahlen[1].Ratio = -0.02;
      // With the same setup negative, the number moves by 6 to 11.
      Assert.Equal(11, set.DetectKennzahl().i);
   }

   [Fact]
   public void VectorGroupSearchByMaximumLooksAtTheNextSetupsSign()
   {
      var set = new KennzahlTestSet(Kennzahlsuche.KZS_Z__y_);
      for (int i = 0; i < set.Kennzahlen.Count; i++) {
         // The ratios rise from 1.0, so the last setup holds the maximum.
         set.Kennzahlen[i].Ratio = 1.0 + i;
      }
      int last = set.Kennzahlen.Count - 1;
      var found = set.Kennzahlen[last].Kennzahl;
      // The next setup after the maximum (wrapping to the first) is positive: the number moves by 6.
      Assert.Equal((found.i + 6) % 12, set.DetectKennzahl().i);

      // With the next setup (the first) negative, the number found at the maximum is kept.
      set.Kennzahlen[0].Ratio = -1.0;
      Assert.Equal(found.i, set.DetectKennzahl().i);
   }

   [Fact]
   public void MeasuredPhaseAngleGivesTheVectorGroup()
   {
      // 151.5° lies near 5 × 30° and −30° is 11 × 30°. 45° falls between two steps and gives Ukn.
      Assert.Equal(5, VectorGroups.Get_deg(151.5).i);
      Assert.Equal(11, VectorGroups.Get_deg(-30).i);
      Assert.Same(VectorGroups.Ukn, VectorGroups.Get_deg(45));
      // 355° is read as 0 with a remainder of 355 − 360 = −5.
      Assert.Equal((0, -5.0), VectorGroups.Get_KZ_Rest(355));
   }
}
