Shader "CitySim/CityTiles" { SubShader { Pass { } } }
