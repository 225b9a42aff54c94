
namespace VelteLio.Application.Services;
