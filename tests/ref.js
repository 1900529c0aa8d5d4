// Consultas de referencia para Pildora.exe --test: las reglas del motor de pill.html.
// La ultima tiene a proposito ids erroneos: el informe debe dar MISMATCHES=1 con ella.
window.REF = [
  {q: 'fondo rv', mode: 'normal', ids: [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12]},
  {q: 'rv fondo', mode: 'normal', ids: [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12]},
  {q: 'FONDO Rv', mode: 'normal', ids: [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12]},
  {q: 'indice', mode: 'normal', ids: [1, 10, 17, 28]},
  {q: 'Índice', mode: 'normal', ids: [1, 10, 17, 28]},
  {q: 'comision gestion', mode: 'normal', ids: [21]},
  {q: 'fondo xyzzy', mode: 'normal', ids: []},
  {q: '', mode: 'normal', ids: [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29]},
  {q: 'renta fija', mode: 'normal', ids: [13, 14, 15]}
];
