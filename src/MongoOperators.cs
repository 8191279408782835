/*
 * Delegates for chaining MongoDB find refinements and for deferred operations that return a value.
 */
using MongoDB.Driver;

namespace NationalInstruments.Skyline.UserData
{
    public delegate IFindFluent<TDocument, TProjection> FluentFindOperation<TDocument, TProjection>(IFindFluent<TDocument, TProjection> find);
    public delegate TOutput MongoOperation<out TOutput>();
}
