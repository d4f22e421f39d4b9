

/*
 * Carries the request and answer of a template generation step: the input asks for min/max and
 * inspection zone templates, each optionally with a shadow buffer, and the result reports which
 * ones are ready plus any new lanes.
 */
namespace TubeBase
{
  #region TemplateGeneratorInput
  public class nqTemplateGeneratorInput
  {

    public bool CalculateMinMaxTemplates;
    public bool CalculateMinMaxUseShadowBuffer;

    public bool CalculateInspectionZonesTemplates;
    public bool CalculateInspectionZonesUseShadowBuffer;

    public LANEstruc[] Lanes;


  }
  #endregion

  #region TemplateGeneratorResult
  public class nqTemplateGeneratorResult
  {
    public bool Failed;


    public bool NewMinMaxReady;
    public bool NewMinMaxUseShadowBuffer;

    public bool NewInspectionZonesReady;
    public bool NewInspectionZonesUseShadowBuffer;
    public LANEstruc[] NewInspectionZonesLanes;

    public int[] testValues;
  }
  #endregion


}
