using VelteLio.Domain.Models;

namespace VelteLio.Application.Services;
