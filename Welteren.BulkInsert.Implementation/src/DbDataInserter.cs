using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Welteren.LithotypeModel;
using MineralEnt = Welteren.LithotypeModel.Mineral;

namespace Welteren.BulkInsert.Implementation
{
  /// <summary>
  ///   Bulk inserter, saving records into database.
  /// </summary>
  public class DbDataInserter : IDbDataInserter
  {
    #region Constructors and destructors.

    /// <summary>
    ///   Creates a Bulk Inserter.
    /// </summary>
    /// <param name="dataDbContext"> The data base context. </param>
    public DbDataInserter(IDataDbContext dataDbContext)
    {
      _dataDbContext = dataDbContext;
    }

    #endregion

    #region Implementation of IDbDataInserter.

    /// <summary>
    ///   Gets a mineral list and related minerals.
    /// </summary>
    /// <param name="Id"> The id of the requested mineral list. </param>
    /// <returns> A mineral list containing the requested id, or null if it has no minerals. </returns>
    public MineralList LoadMineralList(Guid Id)
    {
      // The query runs in the database first; only the materialised rows are mapped, using the
      // mineral entity map configured in the profile.
      Mineral[] minerals =
        AutoMapper.Mapper.Map<Mineral[]>(_dataDbContext.Minerals.Where(m => m.MineralListId == Id).ToArray());
      // An id with no mineral rows yields null, so an empty list cannot be told apart from a
      // missing one.
      return minerals.Length == 0
               ? null
               : new MineralList {Id = Id, Minerals = minerals};
    }

    /// <summary>
    ///   Inserts a mineral list.
    /// </summary>
    /// <param name="mineralList"> The mineral list. </param>
    public void InsertMineralList(MineralList mineralList)
    {
      // A list is treated as existing when any mineral row carries its id, so a list inserted with
      // no minerals is never detected as a duplicate.
      if (_dataDbContext.Minerals.Any(m => m.MineralListId == mineralList.Id))
      {
        throw new InvalidOperationException("Attempt to insert a mineral list when one with the same id already exists");
      }
      // Rows are only added to the context here; nothing in this method saves changes.
      _dataDbContext.Minerals.AddRange(
        mineralList.Minerals.Select(m => new MineralEnt(m.Id, mineralList.Id, m.Class, m.Group, m.MineralName, m.MineralVariety)));
    }

    /// <summary>
    ///   Adds a sample. The related mineral list must exist before calling this method.
    /// </summary>
    /// <param name="classification"> The sample. </param>
    public void AddSample(Classification classification)
    {
      // Only the mineral list id is stored; the list itself is not looked up here, hence the
      // precondition that it already exists.
      LithotypeModel.Classification add = new LithotypeModel.Classification(classification.Id,
                                                          classification.Name,
                                                          classification.CreationDate,
                                                          classification.MineralListId);
      _dataDbContext.Classifications.Add(add);
    }

    /// <summary>
    ///   Adds particles to sample. The sample must exist.
    /// </summary>
    /// <param name="request"> The request containing the particles and related sample id. </param>
    public void AddParticles(AddParticlesRequest request)
    {
      // Every mineral in the database is loaded and keyed by id for the conversion lookup; a
      // duplicate id would throw.
      Dictionary<Guid, MineralEnt> minerals = _dataDbContext.Minerals.ToDictionary(x => x.Id);
      // Find returns null for an unknown id, which makes the next line throw.
      LithotypeModel.Classification classification = _dataDbContext.Classifications.Find(request.ClassificationId);
      // The converter always yields null, so every particle passed on is null.
      classification.AddParticles(request.Particles.Select(p => ConvertDtoToParticle(request.ClassificationId, p, minerals)));
    }

    #endregion

    #region Methods.

    /// <summary>
    ///   Placeholder for converting a particle dto to a database particle; no conversion is done.
    /// </summary>
    /// <param name="sampleId"> the id of the sample to which the particle belongs. </param>
    /// <param name="inputParticle"> the input particle. </param>
    /// <param name="minerals"> a set of minerals available. </param>
    /// <returns> always null </returns>
    private LithotypeModel.Particle ConvertDtoToParticle(
      Guid sampleId, Particle inputParticle, IReadOnlyDictionary<Guid, MineralEnt> minerals)
    {
      // Each layer is keyed by its name: a mineral layer's name is the id of its mineral, an
      // elemental layer's the element and a textural layer's the property.
      var particleId = Guid.NewGuid();
      var layers = inputParticle.ImageLayers.Select(layer =>
        layer.ImageType == ImageLayer.ImageTypeEnum.Mineral
          ? new ParticleMineralImageLayer(particleId, minerals[Guid.Parse(layer.LayerName)], layer.Intensities)
          : layer.ImageType == ImageLayer.ImageTypeEnum.Elemental
            ? new ParticlElementImageLayer(particleId, layer.LayerName, layer.Intensities)
            : (ParticleImageLayer)new ParticlTexturalImageLayer(particleId, layer.LayerName, layer.Intensities));
      return new LithotypeModel.Particle(particleId, sampleId, layers);
    }

    #endregion

    #region Attributes.

    private readonly IDataDbContext _dataDbContext;

    #endregion
  }
}
